/*
 * Runs an eye-positioning step as a configuration flow and reports how it ended. Run reads an
 * eye-positioning configuration from the resolver and checks it against the requested tracker URL.
 * It then posts a dialog to the invoker that shows an EyePositioningWindow over the configured
 * screen bounds. When the view model raises Activated, the flow starts it with the configured
 * tracker and profile. When the view model raises Completed, the calibration result is mapped to a
 * ConfigurationResult and sent out through Done and then CloseWindow.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    using System;

    using Calibration;
    using Calibration.ViewModels;
    using Common;
    using Common.DisplayHandling;
    using Common.EyeTrackerConnection;
    using Common.Presentation;
    using EyePositioning;

    using InteractionEngine;

    using Tobii.EyeX.Common;
    using Tobii.EyeX.Common.Extensions;

    public class EyePositioningFlow : DisposableBase, IConfigurationFlow
    {
        private readonly IFlowConfigurationResolver _configurationResolver;
        private readonly IInvoker _invoker;
        /// <summary>
        /// Stays null until Run assigns it, and the Activated handler reads it without a check, so
        /// Run must finish loading it before the window can activate.
        /// </summary>
        private EyePositioningFlowConfiguration _configuration;

        public event EventHandler<ConfigurationResultEventArgs> Done;

        /// <summary>
        /// HandleCompleted raises this right after Done, including on the early failure paths in
        /// Run where no window was ever shown.
        /// </summary>
        public event EventHandler CloseWindow;

        public EyePositioningFlow(
            IFlowConfigurationResolver configurationResolver, 
            IInvoker invoker, 
            EyesPositioningViewModel eyesPositioningViewModel)
        {
            _configurationResolver = configurationResolver;
            _invoker = invoker;
            EyesPositioningViewModel = eyesPositioningViewModel;

            // The view model is set up as a guest calibration that the user may close before any
            // handler is attached.
            EyesPositioningViewModel.CalibrationType = CalibrationType.GuestCalibration;
            EyesPositioningViewModel.EyePositioningCloseStrategy = EyePositioningCloseStrategy.ClosableByUser;
            
            // Dispose removes both handlers, so any handler added here must also be removed there.
            EyesPositioningViewModel.Activated += this.EyesPositioningViewModelOnActivated;
            EyesPositioningViewModel.Completed += this.EyesPositioningViewModelOnCompleted;
        }

        public FlowType Type
        {
            get
            {
                return FlowType.EyePosition;
            }
        }

        public EyesPositioningViewModel EyesPositioningViewModel { get; private set; }

        public void Run(EyeTrackerUrl eyeTrackerUri)
        {
            // A null configuration ends the flow at once with UnspecifiedError, and Done and
            // CloseWindow are raised synchronously inside Run.
            this._configuration = this._configurationResolver.GetEyePositioningConfiguration();
            if (_configuration == null)
            {
                this.LogError("CalibrationFlow: Failed to start calibration as no valid initial configuration could be accessed from Interaction Engine");
                HandleCompleted(ConfigurationResult.UnspecifiedError);
                return;
            }

            // A null argument skips this check and uses whichever tracker the configuration names.
            // A non-null argument must compare equal to the configured URL, or the flow fails.
            if (eyeTrackerUri != null && _configuration.EyeTrackerUrl != eyeTrackerUri)
            {
                this.LogError("CalibrationFlow: Eye tracker url does not match the tracker url argument");
                HandleCompleted(ConfigurationResult.UnspecifiedError);
                return;
            }

            // The dialog is posted with BeginInvoke, so Run returns before the window appears.
            // Cancelling the dialog calls Cancel on the view model.
            _invoker.BeginInvoke(
                () =>
                    {
                        WindowPresenter.ShowWindowDialog<EyePositioningWindow>(
                            new PixelRect(_configuration.ScreenBoundsPixels),
                            this,
                            onCancelledCallback: () => EyesPositioningViewModel.Cancel()
                            );
                    });
        }

        protected override void Dispose(bool disposeManaged)
        {
            // Nulling the property afterwards makes a second Dispose call do nothing.
            if (this.EyesPositioningViewModel != null)
            {
                this.EyesPositioningViewModel.Activated -= this.EyesPositioningViewModelOnActivated;
                this.EyesPositioningViewModel.Completed -= this.EyesPositioningViewModelOnCompleted;

                this.EyesPositioningViewModel.Dispose();
                this.EyesPositioningViewModel = null;
            }
        }

        /// <summary>
        /// Done is raised before CloseWindow, so listeners receive the result before they are asked
        /// to close the window.
        /// </summary>
        private void HandleCompleted(ConfigurationResult result)
        {
            this.RaiseCompleted(result);
            this.RaiseCloseWindow();
        }

        private void RaiseCloseWindow()
        {
            // Copying the delegate to a local keeps it from turning null between the check and the
            // call if a subscriber detaches on another thread.
            var handler = this.CloseWindow;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void RaiseCompleted(ConfigurationResult result)
        {
            var handler = this.Done;
            if (handler != null)
            {
                handler(this, new ConfigurationResultEventArgs(result));
            }
        }

        private void EyesPositioningViewModelOnCompleted(object sender, CalibrationResult calibrationResult)
        {
            this.LogInfo("EyePositioningViewModel completed Calibration Result: " + calibrationResult);
            // Success and Aborted pass through unchanged. ConnectionError becomes
            // UnspecifiedError, and any other result becomes GenericError.
            switch (calibrationResult)
            {
                case CalibrationResult.Success:
                    this.HandleCompleted(ConfigurationResult.Success);
                    break;
                case CalibrationResult.Aborted:
                    this.HandleCompleted(ConfigurationResult.Aborted);
                    break;
                case CalibrationResult.ConnectionError:
                    this.HandleCompleted(ConfigurationResult.UnspecifiedError);
                    break;
                default:
                    this.HandleCompleted(ConfigurationResult.GenericError);
                    break;
            }
        }

        private void EyesPositioningViewModelOnActivated(object sender, EventArgs e)
        {
            // A missing profile name is replaced with an empty string before the list item is
            // built.
            var calibrationProfileListItem = new CalibrationProfileListItem(_configuration.ProfileName ?? "", _configuration.TrackedEyes);

            this.EyesPositioningViewModel.Start(_configuration.EyeTrackerUrl, calibrationProfileListItem);
        }
    }
}
