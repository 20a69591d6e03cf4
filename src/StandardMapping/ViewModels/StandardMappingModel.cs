/*
 * Runs a standard mapping session for a peripheral eye tracker. It picks a monitor, builds a
 * StandardMappingViewModel for it, shows a dialog window on that monitor's bounds, and reports the
 * result through Completed before asking the window to close. StartMapping reads the default eye
 * tracker, then the persisted monitor, then the selected monitor, then its neighbours, in that
 * order, because each step reads the fields the earlier ones set. Moving to another display or a
 * display settings change stops the view model, closes the window and runs StartMapping again. The
 * restart reuses the same view model and recomputes the monitor id fields, which are the shared
 * state.
 */
using System;
using System.Globalization;
using System.Linq;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.MessageBox;
using Tobii.EyeX.Configuration.Common.Presentation;
using Tobii.EyeX.Configuration.Common.Statistics;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.Extensions;
using Tobii.EyeX.Configuration.StandardMapping.Views;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Home.ViewModels;

namespace Tobii.EyeX.Configuration.StandardMapping.ViewModels
{
    public class StandardMappingModel : PropertyChangedBase, IMappingModel
    {
        #region Private Fields
        private readonly IInvoker _invoker;
        private readonly IVirtualScreen _virtualScreen;
        private readonly ITetConfigNativeMethods _nativeMethods;
        private readonly IConfigurationProvider _configurationProvider;
        private readonly IEyeTrackerDataLoader _loadEyeTrackerDataHelper;
        private readonly IMachine _machine;
        /// <summary>
        /// The monitor being mapped. It survives restarts, and InitSelectedMonitor keeps it as long
        /// as its display device can still be found.
        /// </summary>
        private PhysicalMonitorInstanceId _selectedPhysicalMonitorInstanceId;
        /// <summary>
        /// The monitor stored in configuration for the default eye tracker. Null means no earlier
        /// mapping, and that is passed to the view model as a flag when the view model is created.
        /// </summary>
        private PhysicalMonitorInstanceId _persistedPhysicalMonitorInstanceId;
        /// <summary>
        /// The neighbours of the selected monitor, recomputed on each start. Null means there is no
        /// display on that side.
        /// </summary>
        private PhysicalMonitorInstanceId _previousMonitorInstanceId;
        private PhysicalMonitorInstanceId _nextMonitorInstanceId;
        private Uri _eyeTrackerUri;

        private IStatisticsRecorder _statisticsRecorder;
        private readonly ICradleOffsetProvider _cradleOffsetProvider;
        #endregion

        #region Construction
        /// <summary>
        /// Subscribes to DisplaySettingsChanged so that display changes trigger a restart. Only
        /// Dispose removes the subscription.
        /// </summary>
        public StandardMappingModel(IMachine machine, IConfigurationProvider configurationProvider, IEyeTrackerDataLoader loadEyeTrackerDataHelper, IInvoker invoker, IStatisticsRecorder statisticsRecorder, ICradleOffsetProvider cradleOffsetProvider)
        {
            _machine = machine;
            _configurationProvider = configurationProvider;
            _loadEyeTrackerDataHelper = loadEyeTrackerDataHelper;
            _invoker = invoker;
            _nativeMethods = machine.TetConfigNativeMethods;
            _statisticsRecorder = statisticsRecorder;
            _cradleOffsetProvider = cradleOffsetProvider;

            _virtualScreen = machine.VirtualScreen;
            _virtualScreen.DisplaySettingsChanged += VirtualScreenOnDisplaySettingsChanged;
        }
        #endregion

        #region Properties & events

        public StandardMappingViewModel StandardMappingViewModel { get; set; }

        public event EventHandler<GenericEventArgs<MappingResult>> Completed;
        public event EventHandler NotifyCloseWindow;
        public event EventHandler<MessageBoxEventArgs> ShowMessageBox;  
        #endregion

        #region API Methods
        /// <summary>
        /// Any failure before the window is shown ends with FatalError through HandleCompleted. The
        /// view model may not exist yet at that point, so no Stop call is made.
        /// </summary>
        public void StartMapping()
        {
            _eyeTrackerUri = _configurationProvider.GetDefaultEyeTrackerUrl();
            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Start standard mapping for eye tracker {0}", _eyeTrackerUri));
            var mounting = _configurationProvider.GetEyeTrackerMounting(_eyeTrackerUri);

            // Only peripheral mountings can be mapped here. Any other mounting completes with
            // FatalError without showing a window.
            if (!mounting.IsPeripheral())
            {
                this.LogError("Can not perform standard mapping for eye tracker integration type " + mounting);
                HandleCompleted(MappingResult.FatalError);
                return;
            }

            // The persisted monitor must be loaded first, because InitSelectedMonitor uses it both
            // as a fallback choice and to allow duplicated displays.
            InitPersistedMonitor();
            InitSelectedMonitor();
            if (_selectedPhysicalMonitorInstanceId == null)
            {
                this.LogWarning("StandardMappingModel: Can not start mapping as no available monitor found");
                HandleCompleted(MappingResult.FatalError);
                return;
            }

            // The statistic is recorded only once a monitor has been selected, so early failures
            // do not count as a started setup.
            _statisticsRecorder.Record("display.setup.started");

            InitLeftAndRightMonitors();
            InitStandardMappingViewModel();
            // The dialog is placed on the bounds of the selected monitor, and StopMapping is
            // handed to the presenter together with this model.
            WindowPresenter.ShowWindowDialog<StandardMappingWindow>(_nativeMethods.GetDisplayDeviceBounds(_selectedPhysicalMonitorInstanceId), this, StopMapping);
        }

        /// <summary>
        /// Reports Aborted through the same completion path as a finished mapping.
        /// </summary>
        public void StopMapping()
        {
            HandleCompleted(MappingResult.Aborted);
        }

        /// <summary>
        /// Uses the neighbour id computed at the last start. If there is no monitor on that side,
        /// the call only logs and nothing changes.
        /// </summary>
        public void MoveToPreviousDisplay()
        {
            if (_previousMonitorInstanceId == null)
            {
                this.LogWarning("StandardMappingViewModel: Trying to move to previous monitor but it does not exist");
                return;
            }

            MoveToMonitor(_previousMonitorInstanceId);
        }

        public void MoveToNextDisplay()
        {
            if (_nextMonitorInstanceId == null)
            {
                this.LogWarning("StandardMappingViewModel: Trying to move to next monitor but it does not exist");
                return;
            }

            MoveToMonitor(_nextMonitorInstanceId);
        }

        /// <summary>
        /// Unhooking the screen event keeps a disposed model from restarting. The view model is
        /// detached before it is disposed, so its Completed event cannot reach this model
        /// afterwards.
        /// </summary>
        protected override void Dispose(bool disposeManaged)
        {
            if (disposeManaged)
            {
                _virtualScreen.DisplaySettingsChanged -= VirtualScreenOnDisplaySettingsChanged;
                if (StandardMappingViewModel != null)
                {
                    StandardMappingViewModel.Completed -= ViewModelOnDone;
                    StandardMappingViewModel.Dispose();
                    StandardMappingViewModel = null;
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The view model is created once and later calls only refresh its monitor and eye tracker
        /// values. The constructor flag is true when no persisted monitor exists.
        /// </summary>
        private void InitStandardMappingViewModel()
        {
            if (StandardMappingViewModel == null)
            {
                StandardMappingViewModel = new StandardMappingViewModel(_machine, _configurationProvider, _loadEyeTrackerDataHelper, _cradleOffsetProvider, _persistedPhysicalMonitorInstanceId == null);
                StandardMappingViewModel.Completed += ViewModelOnDone;
            }

            StandardMappingViewModel.PhysicalMonitorInstanceId = _selectedPhysicalMonitorInstanceId;
            StandardMappingViewModel.PersistedMonitorInstanceId = _persistedPhysicalMonitorInstanceId;
            StandardMappingViewModel.EyeTrackerUri = _eyeTrackerUri;
        }

        private void RaiseCloseWindow()
        {
            if (NotifyCloseWindow != null)
            {
                NotifyCloseWindow(this, EventArgs.Empty);
            }
        }

        private void ViewModelOnDone(object sender, GenericEventArgs<MappingResult> genericEventArgs)
        {
            HandleCompleted(genericEventArgs.Argument);
        }
        /// <summary>
        /// The order is: stop the view model, raise Completed, then close the window. If
        /// configuration validation is not Ok, closing is delayed by one second. Because the method
        /// is async void, callers return before that delay ends.
        /// </summary>
        private async void HandleCompleted(MappingResult result)
        {
            if (StandardMappingViewModel != null)
            {
                StandardMappingViewModel.Stop();
            }
            RaiseCompleted(result);
            if (_configurationProvider.Validate() != ConfigurationStatus.Ok)
            {
                await System.Threading.Tasks.Task.Delay(1000);
            }
            RaiseCloseWindow();
        }

        private void RaiseCompleted(MappingResult result)
        {
            if (Completed != null)
            {
                Completed(this, new GenericEventArgs<MappingResult>(result));
            }
        }

        /// <summary>
        /// Unlike HandleCompleted, this does not raise Completed. It stops the view model, closes
        /// the current window and runs StartMapping again, which opens a new dialog on the newly
        /// selected monitor.
        /// </summary>
        private void Restart()
        {
            if (StandardMappingViewModel != null)
            {
                StandardMappingViewModel.Stop();
            }
            RaiseCloseWindow();
            StartMapping();
        }

        /// <summary>
        /// A restart happens only when TrySelectMonitor accepts the monitor. If the monitor is
        /// rejected, the current session and window stay as they are.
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
        /// Returns false for a null device or id, and leaves the current selection unchanged. A
        /// duplicated display is accepted only if it contains the persisted monitor. Otherwise the
        /// user sees a Yes/No box, and answering Yes opens the system display settings.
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

            if (displayDevice.IsDuplicated &&
                !StandardMappingHelper.DisplayDeviceContainsMonitor(displayDevice, _persistedPhysicalMonitorInstanceId))
            {
                this.LogInfo(string.Format(CultureInfo.InvariantCulture, "StandardMappingViewModel: Failed to select display device {0} and monitor {1} as duplicated and not previously mapped", displayDevice.DisplayDeviceId, monitorInstanceId.InstanceId));
                var messageBoxEventArgs = MessageBoxEventArgsFactory.CreateYesNoMessageBoxEventArgs(LanguageResources.StandardMapping_MessageBody_ErrorDuplicatedDisplay,
                    LanguageResources.StandardMapping_MessageHeading_ErrorDuplicatedDisplay,
                    System.Windows.MessageBoxImage.Hand,
                    r =>
                    {
                        if (r == System.Windows.MessageBoxResult.Yes)
                        {
                            StandardMappingHelper.OpenDisplaySettings();
                        }
                    });
                RaiseShowMessageBox(messageBoxEventArgs);
                return false;
            }

            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "StandardMappingViewModel: Select display device {0} and monitor {1}", displayDevice.DisplayDeviceId, monitorInstanceId.InstanceId));
            _selectedPhysicalMonitorInstanceId = monitorInstanceId;

            return true;
        }

        /// <summary>
        /// Picks which monitor of the device to use, with the current selection and the persisted
        /// monitor given as hints.
        /// </summary>
        private PhysicalMonitorInstanceId GetMonitorInstanceId(IDisplayDevice displayDevice)
        {
            return StandardMappingHelper.GetMonitorInstanceId(displayDevice, _selectedPhysicalMonitorInstanceId, _persistedPhysicalMonitorInstanceId);
        }

        #region Actions
        /// <summary>
        /// Chooses in this order of precedence: the current selection if its device still exists,
        /// the only display, the persisted monitor, and finally the primary display. For example,
        /// with three displays where the persisted one is rejected as duplicated, the primary
        /// display is tried next. If every step fails, the selection becomes null.
        /// </summary>
        private void InitSelectedMonitor()
        {
            IDisplayDevice displayDevice;
            if (_selectedPhysicalMonitorInstanceId != null)
            {
                displayDevice = _virtualScreen.FindDisplayDevice(_selectedPhysicalMonitorInstanceId);
                if (displayDevice != null)
                {
                    return;
                }
            }

            var visibleDisplays = _virtualScreen.AllSystemDisplayDevices.Count();
            // With exactly one display there is no fallback. If that display is rejected, the
            // selection is cleared, even if a persisted monitor exists.
            if (visibleDisplays == 1)
            {
                displayDevice = _virtualScreen.AllSystemDisplayDevices.First();
                var monitorInstanceId = GetMonitorInstanceId(displayDevice);
                if (TrySelectMonitor(displayDevice, monitorInstanceId))
                {
                    return;
                }
                // A null selection makes StartMapping complete with FatalError.
                _selectedPhysicalMonitorInstanceId = null; 
                this.LogWarning("Failed to move to only available monitor");
                return;
            }

            if (_persistedPhysicalMonitorInstanceId != null)
            {
                // FindDisplayDevice may return null here. TrySelectMonitor then returns false and
                // the primary display is tried.
                displayDevice = _virtualScreen.FindDisplayDevice(_persistedPhysicalMonitorInstanceId);
                if (TrySelectMonitor(displayDevice, _persistedPhysicalMonitorInstanceId))
                {
                    return;
                }
            }

            displayDevice = _virtualScreen.PrimaryDisplayDevice;
            var monitorId = GetMonitorInstanceId(displayDevice);
            if (TrySelectMonitor(displayDevice, monitorId))
            {
                return;
            }
            _selectedPhysicalMonitorInstanceId = null;
        }

        /// <summary>
        /// Stays null when there is no default eye tracker URL, which treats the session as a first
        /// mapping.
        /// </summary>
        private void InitPersistedMonitor()
        {
            var persistedUri = _configurationProvider.GetDefaultEyeTrackerUrl();
            _persistedPhysicalMonitorInstanceId = persistedUri != null ? _configurationProvider.GetMonitorInstanceId(persistedUri) : null;
        }

        /// <summary>
        /// Neighbours are found relative to the selected monitor, so this must run after
        /// InitSelectedMonitor has set it.
        /// </summary>
        private void InitLeftAndRightMonitors()
        {
            var monitorOnLeft = _virtualScreen.GetPreviousDisplayDevice(_selectedPhysicalMonitorInstanceId);
            var monitorOnRight = _virtualScreen.GetNextDisplayDevice(_selectedPhysicalMonitorInstanceId);
            _nextMonitorInstanceId = monitorOnRight != null ? GetMonitorInstanceId(monitorOnRight) : null;
            _previousMonitorInstanceId = monitorOnLeft != null ? GetMonitorInstanceId(monitorOnLeft) : null;
        }

        /// <summary>
        /// The restart is queued through the invoker with BeginInvoke rather than run inside the
        /// event handler.
        /// </summary>
        private void VirtualScreenOnDisplaySettingsChanged(object sender, EventArgs eventArgs)
        {
            this._invoker.BeginInvoke(Restart);
        }

        /// <summary>
        /// The handler is copied to a local variable before the null check. When nobody subscribes,
        /// the message box is shown directly with no owner.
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
        #endregion
        #endregion
    }
}
