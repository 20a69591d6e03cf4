/*
 * Upgrades eye tracker firmware from a package file the user picks. Run first needs a connection
 * to the engine. Without one, it starts a 3-second timer and listens for the connection event;
 * under a shared lock, whichever comes first either reports NoEngine or detaches both and
 * re-enters Run through the invoker. Once connected, Run asks for a file and builds a view model
 * for the configuration's default eye tracker. It then shows the upgrade view, whose Done ends the
 * flow with Success. Cancelling the file dialog ends it with Aborted.
 */
using System;
using Tobii.EyeX.Common;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Timers;
using Tobii.EyeX.Configuration.FirmwareUpgrade;
using Tobii.EyeX.Configuration.FirmwareUpgrade.ViewModels;
using Tobii.EyeX.Configuration.FirmwareUpgrade.Views;
using Tobii.EyeX.Configuration.Common.Settings;
using System.Threading;
using Tobii.EyeX.Config;

namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    public class FirmwareUpgradeFlow : DisposableBase, IConfigurationFlow
    {
        private readonly IConfigurationProvider _configurationProvider;
        private FirmwareUpgradeViewModel _firmwareUpgradeViewModel;
        private readonly object _lock = new object();
        private readonly IMachine _machine;
        private readonly IFirmwareUpgrade _firmwareUpgrade;
        private readonly IEngineStateStore _engineStateStore;
        private readonly IInvoker _invoker;
        /// <summary>
        /// Bounds the wait for the engine connection; it is created once and reused by every
        /// waiting Run.
        /// </summary>
        private readonly ITimer _waitForConnectionTimer;

        public FirmwareUpgradeFlow(IConfigurationProvider configurationProvider, IMachine machine, IEngineStateStore engineStateStore, IInvoker invoker)
        {
            _configurationProvider = configurationProvider;
            _machine = machine;
            _engineStateStore = engineStateStore;
            _invoker = invoker;
            Type = FlowType.FirmwareUpgrade;
            _waitForConnectionTimer = _machine.TimerFactory.CreateTimer();
            // Three seconds: if the engine has not connected by the first tick, the flow ends with
            // NoEngine.
            _waitForConnectionTimer.Interval = new TimeSpan(0, 0, 3);
            _waitForConnectionTimer.Tick += WaitForConnectionTimerOnTick;
            // The upgrade model is built once per flow and passed to each view model that a later
            // Run creates.
            _firmwareUpgrade = new FirmwareUpgradeModel(_machine.BackgroundWorkerFactory.CreateLocalizableBackgroundWorker(), new FirmwareUpgradeProcess());
        }

        /// <summary>
        /// The form the live flows are started in; this flow upgrades the default eye tracker of the
        /// configuration, so the URL is not used.
        /// </summary>
        public void Run(Common.EyeTrackerConnection.EyeTrackerUrl eyeTrackerUri)
        {
            Run();
        }

        public void Run()
        {
            // When not connected, Run returns after arming the wait, and the connection handler
            // calls Run again later.
            if (!_engineStateStore.Connected)
            {
                this.LogInfo("UpgradeFirmwareFlow: Waiting to connect to EyeX Engine");
                _waitForConnectionTimer.StartTimer();
                // Subscribed after the timer starts; both the tick handler and the connection
                // handler detach this subscription.
                _engineStateStore.ServerConnectedChanged += EngineStateStoreOnServerConnectedChanged;
                return;
            }

            // The picked path is remembered for the next run, and an empty result means the dialog
            // was cancelled.
            var fileName = SelectFirmwarePackageFile(new OpenFileDialog());
            if (String.IsNullOrEmpty(fileName))
            {
                //No file has been selected, exit flow!
                HandleDone(ConfigurationResult.Aborted);
                return;
            }

            // Replaces any view model built by an earlier run; the current one is disposed in
            // Dispose.
            InitFirmwareUpgradeViewModel(fileName);
            var page = new FirmwareUpgradeView {DataContext = _firmwareUpgradeViewModel};
            page.Done += FirmwareUpgradePageOnDone;
            page.Show();
        }

        private void WaitForConnectionTimerOnTick(object sender, EventArgs eventArgs)
        {
            // The timer fires once. The result is reported only if the engine is still
            // disconnected, which is checked under the same lock as the connection handler so the
            // two do not both act; the connection handler is then detached, so a later connect does
            // not run the flow again.
            _waitForConnectionTimer.StopTimer();
            lock (_lock)
            {
                if (!_engineStateStore.Connected)
                {
                    _engineStateStore.ServerConnectedChanged -= EngineStateStoreOnServerConnectedChanged;
                    HandleDone(ConfigurationResult.NoEngine);
                }
            }
        }

        private void EngineStateStoreOnServerConnectedChanged(object sender, GenericEventArgs<bool> genericEventArgs)
        {
            lock (_lock)
            {
                // Only a true argument (connected) acts. A disconnect notice is ignored, and the
                // timer keeps running.
                if (genericEventArgs.Argument)
                {
                    if (_waitForConnectionTimer != null)
                    {
                        // Detaching Tick, not only stopping the timer, means a tick already on its
                        // way cannot also report NoEngine.
                        _waitForConnectionTimer.Tick -= WaitForConnectionTimerOnTick;
                        _waitForConnectionTimer.StopTimer();
                    }
                    _engineStateStore.ServerConnectedChanged -= EngineStateStoreOnServerConnectedChanged;
                    // Run is re-entered through the invoker, not straight from the event handler,
                    // and it runs again from the connection check.
                    _invoker.BeginInvoke(Run);
                }
            }
        }

        private void InitFirmwareUpgradeViewModel(String fileName)
        {
            // The URL is read when the view model is built, so it follows the default tracker
            // configured at that time.
            var eyeTrackerUrl = _configurationProvider.GetDefaultEyeTrackerUrl();
            _firmwareUpgradeViewModel = new FirmwareUpgradeViewModel(_firmwareUpgrade, eyeTrackerUrl, fileName, _machine);
        }

        private void FirmwareUpgradePageOnDone(object sender, EventArgs eventArgs)
        {
            this.LogWarning("Failed to connect to EyeX Engine within timeout");
            // The view's Done always ends the flow with Success.
            _engineStateStore.ServerConnectedChanged -= EngineStateStoreOnServerConnectedChanged;
            HandleDone(ConfigurationResult.Success);
        }

        public void StopFlow()
        {
        }

        public FlowType Type { get; private set; }

        public event EventHandler<ConfigurationResultEventArgs> Done;

        protected override void Dispose(bool isDisposingManagedResources)
        {
            if (isDisposingManagedResources)
            {
                if (_waitForConnectionTimer != null)
                {
                    _waitForConnectionTimer.Tick -= WaitForConnectionTimerOnTick;
                    _waitForConnectionTimer.StopTimer();
                }
                if (_firmwareUpgradeViewModel != null)
                {
                    _firmwareUpgradeViewModel.Dispose();
                }
            }
        }

        private String SelectFirmwarePackageFile(IFileDialog fileDialog)
        {
            var defaultFile = _engineStateStore.FirmwareUpgradePackageFilePath;
            // The dialog starts at the last chosen package path from the engine state store.
            var fileName = fileDialog.Open("*.tobiipkg*", "Tobii Firmware Files (*.tobiipkg)|*.tobiipkg|All Files (*.*)|*.*", defaultFile);
            if (!String.IsNullOrEmpty(fileName))
            {
                // Only a non-empty choice is stored, so cancelling keeps the earlier path for next
                // time.
                _engineStateStore.FirmwareUpgradePackageFilePath = fileName;
            }
            return fileName;
        }

        private void HandleDone(ConfigurationResult resultCode)
        {
            // Raised on the caller's thread; nothing happens when no handler is attached.
            Done?.Invoke(this, new ConfigurationResultEventArgs(resultCode));
        }
    }
}
