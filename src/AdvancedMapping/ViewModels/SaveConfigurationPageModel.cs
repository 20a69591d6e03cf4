/*
 * Runs the last wizard step, which writes the chosen eye tracker to monitor mapping through a
 * SaveConfigurationWorker. Run starts the worker with EyeTrackerData, PhysicalMonitorInstanceId
 * and EyeTrackerToMonitorMapping, so all three must be set first. On success,
 * EyeTrackerDataAndConfigurationUpdated is raised at once and a two-second timer delays Done so
 * the finished message stays visible. On failure, a localized error is set through the invoker and
 * Done is not raised.
 */
using System;
using System.Linq.Expressions;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Timers;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Connection;
using Tobii.EyeX.Configuration.EyeTrackerConnection;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.DisplayHandling;

namespace Tobii.EyeX.Configuration.AdvancedMapping.ViewModels
{
    public class SaveConfigurationPageModel : PropertyChangedBase, IPageModel
    {
        #region Private Fields
        private readonly IInvoker _invoker;
        /// <summary>
        /// Two seconds: this TimeSpan constructor takes days, hours, minutes, seconds.
        /// </summary>
        private readonly TimeSpan _showFinishedMessageTime = new TimeSpan(0, 0, 0, 2);
        private readonly ITimer _showFinishedMessageTimer;

        private SaveConfigurationWorker _saveConfigurationWorker;
        private string _errorMessage;
        private bool _savingInProgress;
        #endregion

        #region Constructor
        public SaveConfigurationPageModel(
            IMachine machine,
            IConfigurationProvider configurationProvider,
            IInvoker invoker)
        {
            _invoker = invoker;

            // The timer is started only after a successful save and stopped on its first tick, so
            // it acts as a one-shot delay.
            _showFinishedMessageTimer = machine.TimerFactory.CreateTimer();
            _showFinishedMessageTimer.Interval = _showFinishedMessageTime;
            _showFinishedMessageTimer.Tick += ShowFinishedMessageTimerOnTick;

            _saveConfigurationWorker = new SaveConfigurationWorker(machine, configurationProvider);
            _saveConfigurationWorker.Completed += SaveConfigurationWorkerOnDone;
        }
        #endregion

        #region Events
        public event EventHandler<GenericEventArgs<bool>> IsNextEnabledChanged
        {
            // Subscriptions to both navigation events are discarded; this page never changes the
            // Next or Back state.
            add { }
            remove { }
        }

        public event EventHandler<GenericEventArgs<bool>> IsBackEnabledChanged
        {
            add { }
            remove { }
        }

        public event EventHandler EyeTrackerDataAndConfigurationUpdated;

        public event EventHandler Done;
        #endregion

        #region Properties

        public PageType PageType
        { 
            get { return PageType.SaveDisplayMapping; }
        }

        public CachedEyeTrackerData EyeTrackerData
        {
            get;
            set;
        }

        public PhysicalMonitorInstanceId PhysicalMonitorInstanceId
        {
            get;
            set;
        }

        public EyeTrackerToMonitorMapping EyeTrackerToMonitorMapping
        {
            get;
            set;
        }

        public bool SavingInProgress
        {
            get
            {
                return _savingInProgress;
            }
            set
            {
                if (value != _savingInProgress)
                {
                    _savingInProgress = value;
                    NotifyPropertyChanged(() => SavingInProgress);
                }
            }
        }

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }

            private set
            {
                if (_errorMessage != value)
                {
                    _errorMessage = value;
                    NotifyPropertyChanged(() => ErrorMessage);
                }
            }
        }
        #endregion

        #region IPageModel Methods

        public void Run()
        {
            ErrorMessage = string.Empty;
            // Set before the worker starts and cleared in SaveConfigurationWorkerOnDone whether or
            // not the save succeeded.
            SavingInProgress = true;

            _saveConfigurationWorker.Start(EyeTrackerData, PhysicalMonitorInstanceId, EyeTrackerToMonitorMapping);
        }

        public bool Close()
        {
            // Always reports that the page may close, whatever the worker was doing.
            _saveConfigurationWorker.Stop();
            return true;
        }
        #endregion

        #region Dispose

        protected override void Dispose(bool disposeManaged)
        {
            // Detaches the completion handler before disposing the worker, so a result arriving
            // afterwards no longer reaches this page.
            DisposeBackgroundWorker();
            _showFinishedMessageTimer.Tick -= ShowFinishedMessageTimerOnTick;
        }

        private void DisposeBackgroundWorker()
        {
            if (_saveConfigurationWorker != null)
            {
                _saveConfigurationWorker.Completed -= SaveConfigurationWorkerOnDone;
                _saveConfigurationWorker.Dispose();
                _saveConfigurationWorker = null;
            }
        }
        #endregion

        #region Private Methods

        private void SaveConfigurationWorkerOnDone(object sender, GenericEventArgs<bool> genericEventArgs)
        {
            SavingInProgress = false;

            if (genericEventArgs.Argument)
            {
                RaiseEyeTrackerDataAndConfigurationUpdated();
                _showFinishedMessageTimer.StartTimer();
            }
            else
            {
                // The error text is set through the invoker rather than directly, so the
                // ErrorMessage notification runs wherever the invoker dispatches to.
                _invoker.BeginInvoke(() => ErrorMessage = LanguageResources.SaveConfiguration_MessageBody_ErrorInternalError);
            }
        }

        private void RaiseEyeTrackerDataAndConfigurationUpdated()
        {
            var handler = EyeTrackerDataAndConfigurationUpdated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ShowFinishedMessageTimerOnTick(object sender, EventArgs eventArgs)
        {
            // Stopped first so the tick runs once and Done is raised a single time per successful
            // save.
            _showFinishedMessageTimer.StopTimer();

            var handler = Done;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion
    }
}
