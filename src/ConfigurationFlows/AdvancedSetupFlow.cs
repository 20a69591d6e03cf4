/*
 * Opens the advanced display-mapping window as a configuration flow and reports how it ended. The
 * constructor creates one view model, and every run reuses it; each Run opens a new window bound
 * to that view model after initialising the virtual screen. A running flag, guarded by a lock,
 * turns away a second Run. When the view model completes, its MappingResult becomes a
 * ConfigurationResult; the flag is cleared and Done is raised through the invoker.
 */
using System;
using Tobii.Common.Logging;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.AdvancedMapping.ViewModels;
using Tobii.EyeX.Configuration.AdvancedMapping.Views;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Presentation;
using Tobii.EyeX.Configuration.Common.Settings;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.EyeTrackerConnection;
using Tobii.EyeX.Config;

namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    public class AdvancedSetupFlow : DisposableBase, IConfigurationFlow
    {
        private readonly IInvoker _invoker;
        private readonly IVirtualScreen _virtualScreen;
        /// <summary>
        /// Created once here and shared by every window Run opens; Dispose releases it and sets it
        /// to null.
        /// </summary>
        private AdvancedMappingViewModel _viewModel;
        private readonly object _lock = new object();
        /// <summary>
        /// Volatile because StopFlow reads it without taking the lock.
        /// </summary>
        private volatile bool _isRunning;

        internal AdvancedSetupFlow(IMachine  machine, IConfigurationProvider configurationProvider, ISettingsStore settingsStore, IDialog dialog, IInvoker invoker)
        {
            _invoker = invoker;
            _virtualScreen = machine.VirtualScreen;
            _viewModel = new AdvancedMappingViewModel(machine, configurationProvider, settingsStore, dialog, invoker);
            // Subscribed for the flow's whole lifetime; Dispose removes it.
            _viewModel.Completed += OnDone;
        }

        public FlowType Type { get { return FlowType.AdvancedMapping; } }

        public event EventHandler<ConfigurationResultEventArgs> Done;

        /// <summary>
        /// The form the live flows are started in; this flow works on the tracker its loading page
        /// finds, so the URL is not used.
        /// </summary>
        public void Run(Common.EyeTrackerConnection.EyeTrackerUrl eyeTrackerUri)
        {
            Run();
        }

        public void Run()
        {
            lock (_lock)
            {
                // A second Run while one is active only logs and returns, so no second window
                // appears.
                if (_isRunning)
                {
                    this.LogInfo("SetupDisplayFlow: Can not run when already running, returns");
                    return;
                }
                this.LogInfo("SetupDisplayFlow: Run");
                _isRunning = true;
            }

            var advancedMappingWindow = new AdvancedMappingWindow();            
            advancedMappingWindow.DataContext = _viewModel;

            // The virtual screen is initialised before the window is shown, on every run.
            _virtualScreen.Init();

            advancedMappingWindow.Show();
        }

        public void StopFlow()
        {
            if (_isRunning)
                _viewModel.StopMapping();
        }

                
        protected override void Dispose(bool disposeManaged)
        {
            // The handler is detached before disposal so a late Completed cannot reach OnDone.
            // Setting the field to null makes a second Dispose do nothing.
            if (_viewModel != null)
            {
                _viewModel.Completed -= OnDone;
                _viewModel.Dispose();
                _viewModel = null;
            }
        }

        private void OnDone(object sender, GenericEventArgs<MappingResult> eventArgs)
        {
            // Results other than these three raise no Done and leave the running flag set.
            switch (eventArgs.Argument)
            {
                case MappingResult.Aborted:
                    HandleDone(ConfigurationResult.Aborted);
                    break;
                case MappingResult.Error:
                    HandleDone(ConfigurationResult.Error);
                    break;
                case MappingResult.Success:
                    HandleDone(ConfigurationResult.Success);
                    break;
                default:
                    break;
            }
        }

        private void HandleDone(ConfigurationResult result)
        {
            // The flag reset and Done both run later on the invoker. Done listeners therefore see
            // the flag already cleared, and a Run called from a Done handler can start again.
            _invoker.BeginInvoke(() =>
            {
                lock (_lock)
                {
                    _isRunning = false;
                }
                Done?.Invoke(this, new ConfigurationResultEventArgs(result));
            });
        }
    }
}
