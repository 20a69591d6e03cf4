/*
 * Runs one standard mapping session for an eye tracker. StartMapping picks the monitor to map,
 * works out its neighbouring displays, fills in MonitorMappingViewModel and passes itself and that
 * monitor's bounds to WindowPresenter. Moving to another display, or a change in display settings,
 * stops the view model, asks the window to close and calls StartMapping again, so each display
 * gets a new window while the eye tracker URI and persisted monitor id stay the same. Completion
 * from the view model, from StopMapping or from a failed start goes through HandleCompleted, which
 * raises Completed and then NotifyCloseWindow. Dispose detaches from the virtual screen and
 * disposes the view model, and Restart and HandleCompleted skip the view model after that.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Tobii.Common.Logging;
using Tobii.EyeX.Common;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.Common.Presentation;
using Tobii.EyeX.Configuration.Common.Statistics;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.StandardMapping.Views;
using Tobii.EyeX.Configuration.TetConfig;

namespace Tobii.EyeX.Configuration.StandardMapping.ViewModels
{
    public class MonitorMappingModel : PropertyChangedBase
    {
        private readonly IInvoker _invoker;
        private readonly IVirtualScreen _virtualScreen;
        private readonly ITetConfigNativeMethods _nativeMethods;
        private readonly IConfigurationProvider _configurationProvider;
        private readonly IStatisticsRecorder _statisticsRecorder;

        
        /// <summary>
        /// The monitor being mapped. It is null when none could be selected, which makes
        /// StartMapping fail. InitSelectedMonitor keeps it across restarts as long as its display
        /// device still exists.
        /// </summary>
        private PhysicalMonitorInstanceId _selectedPhysicalMonitorInstanceId;
        /// <summary>
        /// Monitor id given to StartMapping and reused on every restart. Null means there is no
        /// earlier mapping, which turns the intro on and skips the persisted-monitor step of
        /// selection.
        /// </summary>
        private PhysicalMonitorInstanceId _persistedPhysicalMonitorInstanceId;
        /// <summary>
        /// Neighbours of the selected monitor, set by InitLeftAndRightMonitors. Each is null when
        /// there is no display on that side.
        /// </summary>
        private PhysicalMonitorInstanceId _previousMonitorInstanceId;
        private PhysicalMonitorInstanceId _nextMonitorInstanceId;
        private Uri _eyeTrackerUri;

        /// <summary>
        /// Subscribes at once to display-settings changes and to the view model's Completed. Both
        /// are removed only in Dispose, so until then every display-settings change queues a
        /// Restart.
        /// </summary>
        public MonitorMappingModel(IVirtualScreen virtualScreen, 
                    ITetConfigNativeMethods nativeMethods, 
                    IConfigurationProvider configurationProvider, 
                    IInvoker invoker,
                    IStatisticsRecorder statisticsRecorder,
                    MonitorMappingViewModel monitorMappingViewModel)
        {
            _configurationProvider = configurationProvider;
            _invoker = invoker;
            _nativeMethods = nativeMethods;
            _statisticsRecorder = statisticsRecorder;

            _virtualScreen = virtualScreen;
            _virtualScreen.DisplaySettingsChanged += VirtualScreenOnDisplaySettingsChanged;

            MonitorMappingViewModel = monitorMappingViewModel;
            MonitorMappingViewModel.Completed += ViewModelOnDone;
        }

        public MonitorMappingViewModel MonitorMappingViewModel { get; private set; }

        public event EventHandler<GenericEventArgs<MappingResult>> Completed;

        public event EventHandler NotifyCloseWindow;

        public event EventHandler<MessageBoxEventArgs> ShowMessageBox;

        /// <summary>
        /// Both arguments are stored before selection because InitSelectedMonitor and
        /// TrySelectMonitor read the persisted id. Restart calls this again with the same stored
        /// values.
        /// </summary>
        public void StartMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId persistedMonitorInstanceId)
        {
            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Start standard mapping for eye tracker {0}", eyeTrackerUrl));
            _eyeTrackerUri = eyeTrackerUrl;
            _persistedPhysicalMonitorInstanceId = persistedMonitorInstanceId;

            InitSelectedMonitor();
            // With no selectable monitor the session ends at once with FatalError. No statistic is
            // recorded and no window is shown.
            if (_selectedPhysicalMonitorInstanceId == null)
            {
                this.LogWarning("StandardMappingModel: Can not start mapping as no available monitor found");
                HandleCompleted( MappingResult.FatalError);
                return;
            }

            _statisticsRecorder.Record("display.setup.started");

            // Neighbours are worked out only after the selection is final, because they are looked
            // up relative to it.
            InitLeftAndRightMonitors();
            InitStandardMappingViewModel();

            var focusedDisplayDeviceBounds = _nativeMethods.GetDisplayDeviceBounds(_selectedPhysicalMonitorInstanceId);

            WindowPresenter.ShowWindowDialog<StandardMappingWindow>(focusedDisplayDeviceBounds, this, StopMapping);
        }

        /// <summary>
        /// Ends the session as Aborted. The window calls this on its cancel command and when the
        /// session is locked.
        /// </summary>
        public void StopMapping()
        {
            HandleCompleted(MappingResult.Aborted);
        }

        /// <summary>
        /// Only logs when there is no display on the previous side, so the view can call it without
        /// checking first.
        /// </summary>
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

        /// <summary>
        /// Handlers are removed before the view model is disposed. The view model is then set to
        /// null, which is the state Restart and HandleCompleted check for.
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

        private void InitStandardMappingViewModel()
        {
            MonitorMappingViewModel.PhysicalMonitorInstanceId = _selectedPhysicalMonitorInstanceId;
            MonitorMappingViewModel.PersistedMonitorInstanceId = _persistedPhysicalMonitorInstanceId;
            MonitorMappingViewModel.EyeTrackerUri = _eyeTrackerUri;
            // The intro is shown only for a first mapping, when there is no persisted monitor id.
            MonitorMappingViewModel.ScreenPlaneSetupViewModel.ShowIntro = (_persistedPhysicalMonitorInstanceId == null);
        }

        private void RaiseCloseWindow()
        {
            var handler = NotifyCloseWindow;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ViewModelOnDone(object sender, GenericEventArgs<MappingResult> genericEventArgs)
        {
            HandleCompleted(genericEventArgs.Argument);
        }

        /// <summary>
        /// Being async void, this returns to its caller at the first await. Completed is raised
        /// before that point, but NotifyCloseWindow can follow about a second after the caller has
        /// moved on.
        /// </summary>
        private async void HandleCompleted(MappingResult result)
        {
            if (MonitorMappingViewModel != null)
            {
                MonitorMappingViewModel.Stop();
            }
            RaiseCompleted(result);

            // When validation reports BOUND_NEW_DEVICE the window is closed without the pause. For
            // any other status the one-second delay runs first.
            var configurationStatus = _configurationProvider.Validate();

            if (configurationStatus != ConfigurationStatus.BOUND_NEW_DEVICE)
            {
                // completed ok. Allow some time for the UI to finish
                await Task.Delay(1000);
            }

            RaiseCloseWindow();
        }

        private void RaiseCompleted(MappingResult result)
        {
            var handler = Completed;
            if (handler != null)
            {
                handler(this, new GenericEventArgs<MappingResult>(result));
            }
        }

        /// <summary>
        /// Tears down the current window and runs StartMapping again. InitSelectedMonitor keeps the
        /// selection if its device still exists, so a monitor chosen by TrySelectMonitor survives
        /// the restart.
        /// </summary>
        private void Restart()
        {
            // A restart queued before Dispose finds no view model and does nothing.
            if (MonitorMappingViewModel == null)
            {
                return;
            }

            MonitorMappingViewModel.Stop();
            // Closing comes before StartMapping so the old window removes its handlers from this
            // model before a new window is shown.
            RaiseCloseWindow();

            StartMapping(_eyeTrackerUri, _persistedPhysicalMonitorInstanceId);
        }

        /// <summary>
        /// Restarts only when the monitor's device is present and TrySelectMonitor accepts it.
        /// Otherwise the current window and selection stay as they are.
        /// </summary>
        private void MoveToMonitor(PhysicalMonitorInstanceId monitorInstanceId)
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
        /// Returns false for a null device or id. It also returns false for a duplicated device
        /// that does not contain the persisted monitor; in that case the user gets a yes/no box,
        /// and Yes opens the display settings. Only a true result changes the selection.
        /// </summary>
        private bool TrySelectMonitor(IDisplayDevice displayDevice, PhysicalMonitorInstanceId monitorInstanceId)
        {
            if (displayDevice == null)
            {
                return false;
            }

            if (monitorInstanceId == null)
            {
                return false;
            }

            // The check uses the persisted monitor, not monitorInstanceId. A duplicated device is
            // accepted only if it holds the monitor mapped before, so with no persisted id every
            // duplicated device is rejected.
            if (displayDevice.IsDuplicated && !MonitorMappingHelper.DisplayDeviceContainsMonitor(displayDevice, _persistedPhysicalMonitorInstanceId))
            {
                this.LogInfo(string.Format(CultureInfo.InvariantCulture, "MonitorMappingViewModel: Failed to select display device {0} and monitor {1} as duplicated and not previously mapped", displayDevice.DisplayDeviceId, monitorInstanceId.InstanceId));
                var messageBoxEventArgs = MessageBoxEventArgsFactory.CreateYesNoMessageBoxEventArgs(
                    LanguageResources.StandardMapping_MessageBody_ErrorDuplicatedDisplay,
                    LanguageResources.StandardMapping_MessageHeading_ErrorDuplicatedDisplay,
                    MessageBoxImage.Error, r =>
                    {
                        if (r == MessageBoxResult.Yes)
                        {
                            MonitorMappingHelper.OpenDisplaySettings();
                        }
                    });
                RaiseShowMessageBox(messageBoxEventArgs);
                return false;
            }

            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "MonitorMappingViewModel: Select display device {0} and monitor {1}",
                     displayDevice.DisplayDeviceId, monitorInstanceId.InstanceId));
            _selectedPhysicalMonitorInstanceId = monitorInstanceId;
            return true;
        }

        /// <summary>
        /// MonitorMappingHelper decides which monitor of the device to use, and it receives both
        /// the current and the persisted ids.
        /// </summary>
        private PhysicalMonitorInstanceId GetMonitorInstanceId(IDisplayDevice displayDevice)
        {
            return MonitorMappingHelper.GetMonitorInstanceId(displayDevice, _selectedPhysicalMonitorInstanceId, _persistedPhysicalMonitorInstanceId);
        }

        /// <summary>
        /// Selection order: keep the current monitor if its device still exists. With exactly one
        /// device, use that device or nothing. Otherwise try the persisted monitor, then the
        /// primary display. If all of these fail, the selection is null.
        /// </summary>
        private void InitSelectedMonitor()
        {
            IDisplayDevice displayDevice;

            if (_selectedPhysicalMonitorInstanceId != null)
            {
                displayDevice = _virtualScreen.FindDisplayDevice(_selectedPhysicalMonitorInstanceId);
                if (displayDevice != null)
                {
                    //Currently selected monitor still exist, no need to change
                    return;
                }
            }

            PhysicalMonitorInstanceId monitorInstanceId;
            if (_virtualScreen.AllSystemDisplayDevices.Count() == 1)
            {
                // only one monitor found, use it
                displayDevice = _virtualScreen.AllSystemDisplayDevices.First();
                monitorInstanceId = GetMonitorInstanceId(displayDevice);
                if (TrySelectMonitor(displayDevice, monitorInstanceId))
                {
                    return;
                }
                // With a single device there is no fallback: if it is rejected, nothing is
                // selected and StartMapping ends with FatalError.
                _selectedPhysicalMonitorInstanceId = null;
                this.LogWarning("Failed to move to only available monitor");
                return;
            }

            if (_persistedPhysicalMonitorInstanceId != null)
            {
                // If no device is found here, TrySelectMonitor gets null and returns false, and
                // selection falls through to the primary display.
                displayDevice = _virtualScreen.FindDisplayDevice(_persistedPhysicalMonitorInstanceId);
                if (TrySelectMonitor(displayDevice, _persistedPhysicalMonitorInstanceId))
                {
                    return;
                }
            }

            displayDevice = _virtualScreen.PrimaryDisplayDevice;
            monitorInstanceId = GetMonitorInstanceId(displayDevice);
            if (TrySelectMonitor(displayDevice, monitorInstanceId))
            {
                return;
            }

            _selectedPhysicalMonitorInstanceId = null;
        }

        /// <summary>
        /// Both neighbours are looked up relative to the selected monitor. A missing neighbour
        /// becomes null, which MoveToPreviousDisplay and MoveToNextDisplay treat as nothing to do.
        /// </summary>
        private void InitLeftAndRightMonitors()
        {
            var previousDisplayDevice = _virtualScreen.GetPreviousDisplayDevice(_selectedPhysicalMonitorInstanceId);
            var nextDisplayDevice = _virtualScreen.GetNextDisplayDevice(_selectedPhysicalMonitorInstanceId);

            _nextMonitorInstanceId = nextDisplayDevice != null ? GetMonitorInstanceId(nextDisplayDevice) : null;
            _previousMonitorInstanceId = previousDisplayDevice != null ? GetMonitorInstanceId(previousDisplayDevice) : null;
        }

        /// <summary>
        /// Restart is queued through the invoker instead of run inside the event handler. A queued
        /// call can run after Dispose, which is why Restart checks for a missing view model.
        /// </summary>
        private void VirtualScreenOnDisplaySettingsChanged(object sender, EventArgs eventArgs)
        {
            _invoker.BeginInvoke(Restart);
        }

        /// <summary>
        /// With no subscriber the box is shown with no owner. This happens, for example, when
        /// selection runs in StartMapping after Restart has closed the old window.
        /// </summary>
        private void RaiseShowMessageBox(MessageBoxEventArgs messageBoxEventArgs)
        {
            var handler = ShowMessageBox;
            if (handler != null)
            {
                handler(this, messageBoxEventArgs);
            }
            else
            {
                MessageBoxPresenter.ShowMessageBox(null, messageBoxEventArgs);
            }
        }
    }
}
