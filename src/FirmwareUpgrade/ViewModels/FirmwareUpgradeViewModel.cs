/*
 * Drives one firmware upgrade of a single eye tracker from the UI: Upgrade checks state and starts
 * IFirmwareUpgrade, whose completion event is mapped to a user-facing FirmwareUpgradeResult. When
 * the tracker is expected to reboot, two waits run at once: a 60-second timer and a background
 * worker that keeps trying to connect. Either one ends the active state. IsFirmwareUpgradeActive,
 * IsRebootActive and UpgradeResult raise change notifications for binding.
 * FirmwareUpgradeCompleted fires as soon as a result is known, before any reboot wait ends.
 */
namespace Tobii.EyeX.Configuration.FirmwareUpgrade.ViewModels
{
    #region Using directives

    using System;
    using System.ComponentModel;
    using System.Globalization;
    using Common;
    using Common.EyeTrackerConnection;
    using Common.Timers;
    using Localization;
    using Tobii.Common.Logging;
    using Tobii.StreamEngine.Net;

    #endregion

    public class FirmwareUpgradeViewModel : PropertyChangedBase
    {
        #region Constants

        /// <summary>
        /// Wildcard pattern for package files; the trailing asterisk also matches names that
        /// continue after the extension.
        /// </summary>
        public const string PackageFileExtension = @"*.tobiipkg*";
        public const string PackageFileFilter = "Tobii Firmware Files (*.tobiipkg)|*.tobiipkg|All Files (*.*)|*.*";

        #endregion

        /// <summary>
        /// Overall limit handed to RunFirmwareUpgrade, separate from the 60-second reboot wait
        /// below.
        /// </summary>
        private readonly TimeSpan _timeout = TimeSpan.FromSeconds(120);
        private readonly TimeSpan _eyeTrackerRebootingTimeout = new TimeSpan(0, 0, 60);
        private readonly Uri _eyeTrackerUri;
        private readonly ITimer _eyeTrackerRebootingTimer;
        private readonly IFirmwareUpgrade _firmwareUpgrade;
        private readonly IBackgroundWorkerFactory _backgroundWorkerFactory;
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        /// <summary>
        /// Recreated for each reboot wait and nulled when disposed, so at most one connection poll
        /// runs.
        /// </summary>
        private IBackgroundWorker _checkForConnectionWorker;
        private bool _firmwareUpgradeActive;
        private string _firmwarePackageFile;
        private FirmwareUpgradeResult _upgradeResult;
        private bool _isRebootActive;

        public event EventHandler FirmwareUpgradeCompleted;

        public bool IsFirmwareUpgradeActive
        {
            get { return _firmwareUpgradeActive; }
            private set
            {
                _firmwareUpgradeActive = value;
                NotifyPropertyChanged(() => IsFirmwareUpgradeActive);
            }
        }

        public FirmwareUpgradeResult UpgradeResult
        {
            get { return _upgradeResult; }
            set
            {
                _upgradeResult = value;
                NotifyPropertyChanged(() => UpgradeResult);
            }
        }

        public bool IsRebootActive
        {
            get { return _isRebootActive; }
            set
            {
                _isRebootActive = value;
                NotifyPropertyChanged(() => IsRebootActive);
            }
        }

        public FirmwareUpgradeViewModel(IFirmwareUpgrade firmwareUpgrade, Uri eyeTrackerUri, string firmwarePackageFile, IMachine machine)
        {
            _connectedEyeTrackerFactory = machine.ConnectedEyeTrackerFactory;
            _backgroundWorkerFactory = machine.BackgroundWorkerFactory;
            _firmwareUpgrade = firmwareUpgrade;
            _eyeTrackerUri = eyeTrackerUri;
            _upgradeResult = FirmwareUpgradeResult.EmptyResult;
            // Subscribed for the view model's lifetime and removed in Dispose.
            _firmwareUpgrade.FirmwareUpgradeCompleted += OnFirmwareUpgradeCompleted;
            _firmwarePackageFile = firmwarePackageFile;

            _eyeTrackerRebootingTimer = machine.TimerFactory.CreateTimer();
            _eyeTrackerRebootingTimer.Tick += OnEyeTrackerRebootingTimerTick;
            // The timer is set up here but started only when a reboot wait begins.
            _eyeTrackerRebootingTimer.Interval = _eyeTrackerRebootingTimeout;
        }

        public void Upgrade()
        {
            this.LogInfo("FirmwareUpgradeViewModel: Upgrade");

            if (string.IsNullOrEmpty(_firmwarePackageFile))
            {
                this.LogError("FirmwareUpgradeViewModel: A firmware package file with a name that is null or empty is not valid for making a firmware upgrade.");
                throw new ArgumentNullException(GetPropertyName(() => _firmwarePackageFile));
            }
            if (_eyeTrackerRebootingTimer == null)
            {
                this.LogError("FirmwareUpgradeViewModel:A timer is required for making a firmware upgrade.");
                throw new ArgumentNullException(GetPropertyName(() => _eyeTrackerRebootingTimer));
            }
            // A second Upgrade or Retry while one is running, reboot wait included, is rejected.
            if (IsFirmwareUpgradeActive)
            {
                throw new InvalidOperationException("FirmwareUpgradeViewModel: Firmware upgrade already busy");
            }
            // A timer left running from an earlier wait is stopped so a late tick can't mark this
            // new run inactive.
            if (_eyeTrackerRebootingTimer.IsEnabled)
            {
                _eyeTrackerRebootingTimer.StopTimer();
            }

            IsFirmwareUpgradeActive = true;
            // Clearing the result before starting keeps bindings from showing a previous attempt's
            // outcome.
            UpgradeResult = FirmwareUpgradeResult.EmptyResult;
            _firmwareUpgrade.RunFirmwareUpgrade(_firmwarePackageFile, _eyeTrackerUri, _timeout);
        }

        /// <summary>
        /// Retry is a logged Upgrade, so it goes through the same guards and state resets.
        /// </summary>
        public void Retry()
        {
            this.LogInfo("FirmwareUpgradeViewModel: Retry");
            Upgrade();
        }

        protected override void Dispose(bool disposeManaged)
        {
            // Nothing is released without managed disposal; the handlers and the worker are all
            // managed.
            if (!disposeManaged)
            {
                return;
            }
            if (_firmwareUpgrade != null)
            {
                _firmwareUpgrade.FirmwareUpgradeCompleted -= OnFirmwareUpgradeCompleted;
            }

            if (_eyeTrackerRebootingTimer != null)
            {
                _eyeTrackerRebootingTimer.Tick -= OnEyeTrackerRebootingTimerTick;
            }

            DisposeConnectionWorker();
        }

        private void OnFirmwareUpgradeCompleted(object sender, FirmwareUpgradeEventArgs e)
        {
            // Success, Error and PackageError lead to a reboot wait; ConnectionError, OldFirmware
            // and StartError finish at once. OldFirmware is shown as a package error, and
            // StartError as a general error with its own message. An unknown type throws from
            // inside this event handler.
            switch (e.ResultType)
            {
                case FirmwareUpgradeResultType.Success:
                    UpgradeResult = new FirmwareUpgradeResult(FirmwareUpgradeResultType.Success, Resources.FirmwareUpgrade_Body_StatusSuccess);
                    WaitForReboot();
                    break;
                case FirmwareUpgradeResultType.Error:
                    UpgradeResult = new FirmwareUpgradeResult(FirmwareUpgradeResultType.Error, Resources.FirmwareUpgrade_Body_StatusGeneralError);
                    WaitForReboot();
                    break;
                case FirmwareUpgradeResultType.ConnectionError:
                    UpgradeResult = new FirmwareUpgradeResult(FirmwareUpgradeResultType.ConnectionError, Resources.FirmwareUpgrade_Body_StatusConnectionError);
                    CompleteWithoutReboot();
                    break;
                case FirmwareUpgradeResultType.PackageError:
                    UpgradeResult = new FirmwareUpgradeResult(FirmwareUpgradeResultType.PackageError, Resources.FirmwareUpgrade_Body_StatusPackageError);
                    WaitForReboot();
                    break;
                case FirmwareUpgradeResultType.OldFirmware:
                    UpgradeResult = new FirmwareUpgradeResult(FirmwareUpgradeResultType.PackageError, Resources.FirmwareUpgrade_Body_StatusPackageError);
                    // Eyetracker will not reboot by itself when updating with old firmware!
                    CompleteWithoutReboot();
                    break;
                case FirmwareUpgradeResultType.StartError:
                    UpgradeResult = new FirmwareUpgradeResult(FirmwareUpgradeResultType.Error, Resources.FirmwareUpgrade_Body_StatusStartError);
                    // The firmware upgrade didn't even start, no need to rebot the eye tracker
                    CompleteWithoutReboot();
                    break;
                default:
                    string exceptionMessage = string.Format(CultureInfo.CurrentCulture, "The firmware upgrade gave ResultType: {0} which is not supported.", e.ResultType);
                    this.LogError("FirmwareUpgradeViewModel: " + exceptionMessage);
                    throw new NotSupportedException(exceptionMessage);
            }
        }

        /// <summary>
        /// The completed event is raised right after both waits start, so listeners get the result
        /// while IsFirmwareUpgradeActive is still true. It turns false on the worker's completion
        /// or the timer's tick.
        /// </summary>
        private void WaitForReboot()
        {
            this.LogInfo("FirmwareUpgradeViewModel: Wait for reboot");
            StartWaitingForRebootTimer();
            StartWaitingForEyeTrackerConnection();
            RaiseFirmwareUpgradeCompletedEvent();
        }

        /// <summary>
        /// Clears the active flag before raising the event, so listeners see the upgrade as
        /// finished.
        /// </summary>
        private void CompleteWithoutReboot()
        {
            this.LogInfo("FirmwareUpgradeViewModel: Completed and don't need to wait for reboot");
            IsFirmwareUpgradeActive = false;
            RaiseFirmwareUpgradeCompletedEvent();
        }

        /// <summary>
        /// Fires when the 60-second reboot wait runs out: the connection poll is asked to stop and
        /// the timer is stopped.
        /// </summary>
        private void OnEyeTrackerRebootingTimerTick(object sender, EventArgs eventArgs)
        {
            if (_checkForConnectionWorker != null)
            {
                _checkForConnectionWorker.CancelAsync();
            }

            StopWaitingForRebootTimer();
            this.LogWarning(string.Format(CultureInfo.CurrentCulture, "FirmwareUpgradeViewModel: The time it took to reboot the eye tracker exceeded the timeout limit of: {0} seconds", _eyeTrackerRebootingTimeout));

            if (UpgradeResult.ResultType == FirmwareUpgradeResultType.Success) //preserve the error message to show to the user 
            {
                UpgradeResult = new FirmwareUpgradeResult(FirmwareUpgradeResultType.Error, Resources.FirmwareUpgrade_Body_StatusTimeoutError);
            }

            IsFirmwareUpgradeActive = false;
        }

        /// <summary>
        /// The delegate is copied to a local before the null check, so a handler removed in between
        /// can't cause a null call.
        /// </summary>
        private void RaiseFirmwareUpgradeCompletedEvent()
        {
            var handler = FirmwareUpgradeCompleted;

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void StartWaitingForRebootTimer()
        {
            _eyeTrackerRebootingTimer.StartTimer();
            IsRebootActive = true;
        }

        private void StopWaitingForRebootTimer()
        {
            _eyeTrackerRebootingTimer.StopTimer();
            IsRebootActive = false;
        }

        private void StartWaitingForEyeTrackerConnection()
        {
            // Any previous worker is cancelled, unhooked and disposed first, so only the new one
            // can report completion.
            DisposeConnectionWorker(); // Reset
            _checkForConnectionWorker = _backgroundWorkerFactory.CreateLocalizableBackgroundWorker();
            // Cancellation must be enabled for CancelAsync, from the timer tick or
            // DisposeConnectionWorker, to stop the poll loop.
            _checkForConnectionWorker.WorkerSupportsCancellation = true;
            _checkForConnectionWorker.DoWork += CheckForConnectionWorkerOnDoWork;
            _checkForConnectionWorker.RunWorkerCompleted += CheckForConnectionWorkerOnRunWorkerCompleted;
            _checkForConnectionWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Ends the reboot wait: it stops the timer, clears the active flag and releases the
        /// worker, leaving UpgradeResult as set earlier.
        /// </summary>
        private void CheckForConnectionWorkerOnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs runWorkerCompletedEventArgs)
        {
            this.LogInfo("FirmwareUpgradeViewModel: Eyetracker has rebooted");
            StopWaitingForRebootTimer();
            IsFirmwareUpgradeActive = false;
            DisposeConnectionWorker();
        }

        /// <summary>
        /// Handlers are unhooked before disposal, so a worker that finishes later can't call back
        /// into this view model.
        /// </summary>
        private void DisposeConnectionWorker()
        {
            if (_checkForConnectionWorker != null)
            {
                _checkForConnectionWorker.CancelAsync();
                _checkForConnectionWorker.DoWork -= CheckForConnectionWorkerOnDoWork;
                _checkForConnectionWorker.RunWorkerCompleted -= CheckForConnectionWorkerOnRunWorkerCompleted;
                _checkForConnectionWorker.Dispose();
                _checkForConnectionWorker = null;
            }
        }

        /// <summary>
        /// Polls with no delay until a connection opens or cancellation is requested; the
        /// connection is only a probe and is closed at once. The worker is the sender, since the
        /// field may be cleared or replaced on the UI thread meanwhile.
        /// </summary>
        private void CheckForConnectionWorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            IConnectedEyeTracker connectedEyeTracker = null;
            var worker = (IBackgroundWorker)sender;

            // The loop ends on cancellation or after the first attempt that doesn't throw.
            while (!worker.CancellationPending && connectedEyeTracker == null)
            {
                try
                {
                    connectedEyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(new EyeTrackerUrl(_eyeTrackerUri.OriginalString));
                }
                catch (TobiiApiException)
                {
                    // Stream engine errors, such as while the tracker is still down, are retried
                    // without logging; the finally block still runs before the next attempt.
                    continue;
                }
                catch (Exception e)
                {
                    this.LogError("FirmwareUpgradeViewModel: Exception occurred while trying to connect to eye tracker", e);
                    continue;
                }
                finally
                {
                    if (connectedEyeTracker != null)
                    {
                        connectedEyeTracker.Dispose();
                    }
                }
                // Reached only when the create call didn't throw, so a null return also ends the
                // loop.
                break;
            }
        }
    }
}
