/*
 * Loads eye tracker data in the background as the first step of advanced mapping, through a
 * LoadEyeTrackerDataWorker created in the constructor. Run resets the page and starts the worker.
 * When the worker completes, the result goes into EyeTrackerData and Done is raised if data was
 * found; otherwise ErrorMessage gets a localized text and Done is not raised.
 */
using System;
using System.Linq.Expressions;
using Tobii.EyeX.Configuration.AdvancedMapping.Localization;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Connection;
using Tobii.EyeX.Configuration.EyeTrackerConnection;

namespace Tobii.EyeX.Configuration.AdvancedMapping.ViewModels
{
    public class LoadingPageModel : PropertyChangedBase, IPageModel
    {
        #region Properties

        /// <summary>
        /// The accessors ignore subscribers, so this page never reports navigation-state changes;
        /// the same holds for IsBackEnabledChanged.
        /// </summary>
        public event EventHandler<GenericEventArgs<bool>> IsNextEnabledChanged
        {
            add
            {
            }
            remove
            {
            }
        }

        public event EventHandler<GenericEventArgs<bool>> IsBackEnabledChanged
        {
            add
            {
            }
            remove
            {
            }
        }

        public event EventHandler Done;

        public PageType PageType { get { return PageType.LoadingPage; } }

        public CachedEyeTrackerData EyeTrackerData { get; set; }

        private LoadEyeTrackerDataWorker _worker;

        private string _errorMessage;

        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }
            private set
            {
                if (value != _errorMessage)
                {
                    _errorMessage = value;
                    NotifyPropertyChanged(() => ErrorMessage);
                }
            }
        }
        #endregion

        #region Constructor
        public LoadingPageModel(IMachine machine)
        {
            _worker = new LoadEyeTrackerDataWorker(machine);
            _worker.Completed += WorkerOnDone;
        }
        #endregion

        #region IPageModel Methods

        public void Run()
        {
            // Clears the previous error and data before starting, so a retry shows neither a stale
            // message nor stale data.
            ErrorMessage = string.Empty;
            EyeTrackerData = null;
            _worker.Start();
        }

        public bool Close()
        {
            // Passes on the worker's Stop result as the answer to whether the page may close.
            return _worker.Stop();
        }
        #endregion

        #region Private Methods

        private void WorkerOnDone(object sender, GenericEventArgs<CachedEyeTrackerData> genericEventArgs)
        {
            EyeTrackerData = genericEventArgs.Argument;
            // A null result means loading failed; Done is withheld, so the owner keeps waiting and
            // the page shows ErrorMessage instead.
            if (EyeTrackerData != null)
            {
                RaiseDone();
            }
            else
            {
                ErrorMessage = Resource.LoadingPage_MessageBody_ErrorMessage;
            }
        }

        private void RaiseDone()
        {
            var handler = Done;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
        #endregion

        #region Dispose

        protected override void Dispose(bool disposeManaged)
        {
            if (_worker != null)
            {
                _worker.Dispose();
                _worker = null;
            }
        }
        #endregion
    }
}
