/*
 * Drives one monitor-mapping session for an eye tracker. StartMapping picks a monitor, works out
 * its neighbours, fills MonitorMappingViewModel and shows MonitorMappingWindow as a dialog on that
 * monitor's bounds. Moving to the previous or next monitor, or a display-settings change, restarts
 * the session: the view model is stopped, the window is closed through NotifyCloseWindow, and
 * StartMapping runs again. The session ends by raising Completed when the view model reports
 * completion, on StopMapping, or when no monitor can be chosen, and the view model is stopped
 * first if it still exists. Duplicated displays that were not mapped before are refused with a
 * message box.
 */
using System;
using System.Globalization;
using System.Linq;
using Tobii.Common.Logging;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.Common.Presentation;
using Tobii.EyeX.Configuration.Common.Statistics;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.MonitorMapping.Views;
using Tobii.EyeX.Configuration.TetConfig;

namespace Tobii.EyeX.Configuration.MonitorMapping.ViewModels
{
    public class MonitorMappingModel : PropertyChangedBase, DisplayHandling.IMappingModel
    {
        private readonly IInvoker _invoker;
        private readonly IVirtualScreen _virtualScreen;
        private readonly ITetConfigNativeMethods _nativeMethods;
        private readonly IStatisticsRecorder _statisticsRecorder;

        /// <summary>
        /// Monitor the session runs on; null means no usable monitor. Restarts keep it, so
        /// InitSelectedMonitor keeps it while its device still exists.
        /// </summary>
        private string _selectedPhysicalMonitorInstanceId;
        /// <summary>
        /// Id passed to StartMapping. It is a fallback choice of monitor, lets a duplicated device
        /// containing it be selected, and when it is null or empty the intro is shown.
        /// </summary>
        private string _persistedPhysicalMonitorInstanceId;
        /// <summary>
        /// Set by InitLeftAndRightMonitors; null when there is no device on that side, and then the
        /// matching Move method only logs.
        /// </summary>
        private string _previousMonitorInstanceId;
        private string _nextMonitorInstanceId;
        /// <summary>
        /// Kept so that Restart can call StartMapping again with the same eye tracker.
        /// </summary>
        private EyeTrackerUrl _eyeTrackerUri;

        public event EventHandler<GenericEventArgs<MappingResult>> Completed;
        public event EventHandler NotifyCloseWindow;
        public event EventHandler<MessageBoxEventArgs> ShowMessageBox;

        public MonitorMappingViewModel MonitorMappingViewModel { get; private set; }

        /// <summary>
        /// Both subscriptions are removed in Dispose.
        /// </summary>
        public MonitorMappingModel(
            IVirtualScreen virtualScreen,
            ITetConfigNativeMethods nativeMethods,
            IInvoker invoker,
            IStatisticsRecorder statisticsRecorder,
            MonitorMappingViewModel monitorMappingViewModel)
        {
            _invoker = invoker;
            _nativeMethods = nativeMethods;
            _statisticsRecorder = statisticsRecorder;
            _virtualScreen = virtualScreen;
            _virtualScreen.DisplaySettingsChanged += VirtualScreenOnDisplaySettingsChanged;

            MonitorMappingViewModel = monitorMappingViewModel;
            MonitorMappingViewModel.Completed += ViewModelOnDone;
        }

        /// <summary>
        /// Order matters: neighbours are computed relative to the selected monitor, and the view
        /// model is filled before the window is shown.
        /// </summary>
        public void StartMapping(EyeTrackerUrl eyeTrackerUrl, string persistedMonitorInstanceId)
        {
            this.LogInfo(String.Format(CultureInfo.InvariantCulture, "Start standard mapping for eye tracker {0}", eyeTrackerUrl));
            _eyeTrackerUri = eyeTrackerUrl;
            _persistedPhysicalMonitorInstanceId = persistedMonitorInstanceId;

            InitSelectedMonitor();

            // With no monitor, Completed is raised with FatalError at once, no window is shown and
            // no statistic is recorded.
            if (_selectedPhysicalMonitorInstanceId == null)
            {
                this.LogWarning("MonitorMappingModel: Can not start mapping as no available monitor found");
                HandleCompleted(MappingResult.FatalError);
                return;
            }

            _statisticsRecorder.Record("display.setup.started");

            InitLeftAndRightMonitors();
            InitMonitorMappingViewModel();

            // The dialog is placed on the bounds that the native methods report for the selected
            // monitor.
            WindowPresenter.ShowWindowDialog<MonitorMappingWindow>(_nativeMethods.GetDisplayDeviceBounds(_selectedPhysicalMonitorInstanceId), this, StopMapping);
        }

        /// <summary>
        /// Ends the session as Aborted; the window calls this on a session lock and on its cancel
        /// command.
        /// </summary>
        public void StopMapping()
        {
            HandleCompleted(MappingResult.Aborted);
        }

        public void MoveToPreviousDisplay()
        {
            if (_previousMonitorInstanceId == null)
            {
                this.LogWarning("MonitorMappingViewModel: Trying to move to previous monitor but it does not exist");
                return;
            }

            MoveToMonitor(_previousMonitorInstanceId);
        }

        public void MoveToNextDisplay()
        {
            if (_nextMonitorInstanceId == null)
            {
                this.LogWarning("MonitorMappingViewModel: Trying to move to next monitor but it does not exist");
                return;
            }

            MoveToMonitor(_nextMonitorInstanceId);
        }

        public void Close()
        {
            RaiseCloseWindow();
        }

        /// <summary>
        /// The view model reference is set to null, so a later HandleCompleted or a queued Restart
        /// skips it.
        /// </summary>
        protected override void Dispose(bool disposeManaged)
        {
            if (disposeManaged)
            {
                _virtualScreen.DisplaySettingsChanged -= VirtualScreenOnDisplaySettingsChanged;

                if (MonitorMappingViewModel != null)
                {
                    MonitorMappingViewModel.Completed -= ViewModelOnDone;
                    MonitorMappingViewModel.Dispose();
                    MonitorMappingViewModel = null;
                }
            }
        }

        #region Private methods

        /// <summary>
        /// ShowIntro is true only when no monitor was persisted (null or empty id).
        /// </summary>
        private void InitMonitorMappingViewModel()
        {
            MonitorMappingViewModel.PhysicalMonitorInstanceId = _selectedPhysicalMonitorInstanceId;
            MonitorMappingViewModel.PersistedMonitorInstanceId = _persistedPhysicalMonitorInstanceId;
            MonitorMappingViewModel.EyeTrackerUri = _eyeTrackerUri;
            MonitorMappingViewModel.ScreenPlaneSetupViewModel.ShowIntro = string.IsNullOrEmpty(_persistedPhysicalMonitorInstanceId);
        }

        private void RaiseCloseWindow()
        {
            // Copying the delegate first means a handler removed after the null check cannot make
            // the call throw.
            var handlers = NotifyCloseWindow;
            if (handlers != null)
            {
                handlers(this, EventArgs.Empty);
            }
        }

        private void ViewModelOnDone(object sender, GenericEventArgs<MappingResult> genericEventArgs)
        {
            HandleCompleted(genericEventArgs.Argument);
        }

        /// <summary>
        /// The view model is stopped before Completed is raised, so listeners see a stopped
        /// session.
        /// </summary>
        private void HandleCompleted(MappingResult result)
        {
            if (MonitorMappingViewModel != null)
            {
                MonitorMappingViewModel.Stop();
            }

            RaiseCompleted(result);
        }

        private void RaiseCompleted(MappingResult result)
        {
            var handlers = Completed;
            if (handlers != null)
            {
                handlers(this, new GenericEventArgs<MappingResult>(result));
            }
        }

        private void Restart()
        {
            // A restart queued before Dispose finds no view model and does nothing.
            if (MonitorMappingViewModel == null)
            {
                return;
            }

            // The selection has already been changed by TrySelectMonitor, and InitSelectedMonitor
            // keeps it when StartMapping runs again.
            MonitorMappingViewModel.Stop();

            // Raises NotifyCloseWindow; the window unsubscribes and closes, so StartMapping opens
            // a fresh dialog. Completed is not raised for a restart.
            Close();
            StartMapping(_eyeTrackerUri, _persistedPhysicalMonitorInstanceId);
        }

        /// <summary>
        /// Nothing changes when the device is not found or the selection is refused; only an
        /// accepted selection restarts the session.
        /// </summary>
        private void MoveToMonitor(string monitorInstanceId)
        {
            var displayDevice = _virtualScreen.FindDisplayDevice(monitorInstanceId);
            if (displayDevice == null)
            {
                this.LogError("Trying to move to next monitor but it does not exist");
                return;
            }

            if (TrySelectMonitor(displayDevice, monitorInstanceId))
            {
                Restart();
            }
        }

        /// <summary>
        /// Only the successful path changes _selectedPhysicalMonitorInstanceId; a null device or id
        /// returns false without logging.
        /// </summary>
        private bool TrySelectMonitor(IDisplayDevice displayDevice, string monitorInstanceId)
        {
            if (displayDevice == null)
            {
                return false;
            }

            if (monitorInstanceId == null)
            {
                return false;
            }

            // A duplicated device is accepted only if it contains the persisted monitor. Otherwise
            // a yes/no box is raised, where Yes opens the display settings, and the selection
            // fails.
            if (displayDevice.IsDuplicated && !MonitorMappingHelper.DisplayDeviceContainsMonitor(displayDevice, _persistedPhysicalMonitorInstanceId))
            {
                this.LogInfo(String.Format(CultureInfo.InvariantCulture, "MonitorMappingViewModel: Failed to select display device {0} and monitor {1} as duplicated and not previously mapped", displayDevice.DisplayDeviceId, monitorInstanceId));

                MessageBoxEventArgs messageBoxEventArgs = MessageBoxEventArgsFactory.CreateYesNoMessageBoxEventArgs(LanguageResources.StandardMapping_MessageBody_ErrorDuplicatedDisplay, LanguageResources.StandardMapping_MessageHeading_ErrorDuplicatedDisplay, System.Windows.MessageBoxImage.Hand, r =>
                    {
                        if (r == System.Windows.MessageBoxResult.Yes)
                        {
                            MonitorMappingHelper.OpenDisplaySettings();
                        }
                    });


                RaiseShowMessageBox(messageBoxEventArgs);
                return false;
            }

            this.LogInfo(String.Format(CultureInfo.InvariantCulture, "MonitorMappingViewModel: Select display device {0} and monitor {1}", displayDevice.DisplayDeviceId, monitorInstanceId));
            _selectedPhysicalMonitorInstanceId = monitorInstanceId;

            return true;
        }

        /// <summary>
        /// The helper also receives the selected and persisted ids, so the id chosen for a device
        /// can depend on the current selection.
        /// </summary>
        private string GetMonitorInstanceId(IDisplayDevice displayDevice)
        {
            return MonitorMappingHelper.GetMonitorInstanceId(displayDevice, _selectedPhysicalMonitorInstanceId, _persistedPhysicalMonitorInstanceId);
        }

        /// <summary>
        /// Preference order: the current selection if its device still exists (the restart case),
        /// then the single display, then the persisted monitor, then the primary display. If all of
        /// these fail, the selection becomes null.
        /// </summary>
        private void InitSelectedMonitor()
        {
            if (_selectedPhysicalMonitorInstanceId != null)
            {
                var displayDevice = _virtualScreen.FindDisplayDevice(_selectedPhysicalMonitorInstanceId);
                if (displayDevice != null)
                {
                    return;
                }
            }

            // With exactly one display there is no fallback: if it is refused, for example as
            // duplicated, the selection is null and StartMapping ends with FatalError.
            if (_virtualScreen.AllSystemDisplayDevices.Count() == 1)
            {
                var displayDevice = _virtualScreen.AllSystemDisplayDevices.First();
                var monitorInstanceId = GetMonitorInstanceId(displayDevice);
                if (TrySelectMonitor(displayDevice, monitorInstanceId))
                {
                    return;
                }

                _selectedPhysicalMonitorInstanceId = null;
                this.LogWarning("Failed to move to only available monitor");
                return;
            }

            if (_persistedPhysicalMonitorInstanceId != null)
            {
                // If no device is found for the persisted id, TrySelectMonitor rejects the null
                // device and the primary display is tried.
                var displayDevice = _virtualScreen.FindDisplayDevice(_persistedPhysicalMonitorInstanceId);
                if (TrySelectMonitor(displayDevice, _persistedPhysicalMonitorInstanceId))
                {
                    return;
                }
            }

            var primaryDisplayDevice = _virtualScreen.PrimaryDisplayDevice;
            var primaryMonitorInstanceId = GetMonitorInstanceId(primaryDisplayDevice);
            if (TrySelectMonitor(primaryDisplayDevice, primaryMonitorInstanceId))
            {
                return;
            }

            _selectedPhysicalMonitorInstanceId = null;
        }

        /// <summary>
        /// Neighbours come from the virtual screen's ordering around the selected id, and each is
        /// converted to a monitor id through the helper.
        /// </summary>
        private void InitLeftAndRightMonitors()
        {
            IDisplayDevice previousDisplayDevice = _virtualScreen.GetPreviousDisplayDevice(_selectedPhysicalMonitorInstanceId);
            IDisplayDevice nextDisplayDevice = _virtualScreen.GetNextDisplayDevice(_selectedPhysicalMonitorInstanceId);

            _nextMonitorInstanceId = nextDisplayDevice != null ? GetMonitorInstanceId(nextDisplayDevice) : null;
            _previousMonitorInstanceId = previousDisplayDevice != null ? GetMonitorInstanceId(previousDisplayDevice) : null;
        }

        /// <summary>
        /// Queues Restart through the invoker instead of running it inside the event, so the
        /// session is rebuilt against the new display layout.
        /// </summary>
        private void VirtualScreenOnDisplaySettingsChanged(object sender, EventArgs eventArgs)
        {
            _invoker.BeginInvoke(() =>
            {
                Restart();
            });
        }

        /// <summary>
        /// With no handler attached, as when no window has subscribed yet, the box is shown through
        /// MessageBoxPresenter with a null owner.
        /// </summary>
        private void RaiseShowMessageBox(MessageBoxEventArgs messageBoxEventArgs)
        {
            var handlers = ShowMessageBox;
            if (handlers != null)
            {
                handlers(this, messageBoxEventArgs);
            }
            else
            {
                MessageBoxPresenter.ShowMessageBox(null, messageBoxEventArgs);
            }
        }

        #endregion
    }
}
