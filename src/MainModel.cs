/*
 * Runs one configuration flow per process: it first checks that the engine connection can be
 * enabled, then picks a flow from the factory by the configured FlowType and starts it with the
 * eye tracker URL. Every outcome, whether a failed connection, a missing flow, an exception or the
 * flow's Done event, ends in CloseApplication, which sets the process exit code and then raises
 * Close. App listens to Close to shut down, so the exit code must be set before the event is
 * raised.
 */
namespace Tobii.EyeX.Configuration
{
    using System;
    using ConfigurationFlows;
    using Common;
    using InteractionEngine;
    using Common.Logging;
    using Tobii.Common.Logging;
    using Tobii.EyeX.Common;
    using Tobii.Interaction;
    using Tobii.Interaction.Model;

    /// <summary>
    /// Main View Model
    /// Connects to the Interaction Engine and runs the configuration flow requested by the application configuration
    /// </summary>
    public class MainModel : DisposableBase
    {
        private readonly IContext _context;
        private readonly IConfigurationFlowFactory _configurationFlowFactory;
        private IConfigurationFlow _configurationFlow;

        public MainModel(IContext context, IConfigurationFlowFactory configurationFlowFactory)
        {
            _context = context;
            _configurationFlowFactory = configurationFlowFactory;
        }

        public event EventHandler Close;

        private void ConfigurationFlowOnDone(object sender, ConfigurationResultEventArgs eventArgs)
        {
            CloseApplication(eventArgs.ConfigurationResult);
        }

        public void Run(ApplicationConfiguration configuration)
        {
            try
            {
                // The connector lives only for this check and is disposed right after it, before
                // any flow starts.
                using (var interactionEngineConnector = new InteractionEngineConnector(_context, timeoutMS: 3000))
                {
                    // Reading Result blocks the calling thread until the connection attempt
                    // completes, and the connector was given a 3000 ms timeout.
                    if (!interactionEngineConnector.TryEnableConnection().Result)
                    {
                        this.LogError("Failed to connect to Interaction Engine, exiting application");
                        CloseApplication(ConfigurationResult.FailedConnectingToInteractionEngine);
                        return;
                    }
                }

                _configurationFlow = CreateFlow(configuration);
                // A null flow from the factory is reported as UnexpectedError rather than as a
                // connection failure.
                if (_configurationFlow == null)
                {
                    CloseApplication(ConfigurationResult.UnexpectedError);
                    return;
                }

                // Subscribes before Run so a Done raised while the flow is starting still closes
                // the application.
                _configurationFlow.Done += ConfigurationFlowOnDone;
                _configurationFlow.Run(configuration.EyeTrackerUrl);
            }
            catch (Exception exc)
            {
                // Unknown flow types reach here through the NotSupportedException thrown in
                // CreateFlow and end with UnexpectedError.
                HandleException(exc, "MainVieModel: Failed running configuration flow");
            }
        }

        protected override void Dispose(bool disposeManaged)
        {
            // The flow is owned by this model, so it is released only on the managed dispose path,
            // which App's Exit handler triggers.
            if (!disposeManaged)
                return;

            if (_configurationFlow != null)
            {
                _configurationFlow.Dispose();
                _configurationFlow = null;
            }
        }

        private void HandleException(Exception exc, string message)
        {
            this.LogError(message, exc);
            CloseApplication(ConfigurationResult.UnexpectedError);
        }

        private void CloseApplication(ConfigurationResult errorCode)
        {
            // Set first because App's Close handler reads Environment.ExitCode to pass to
            // Shutdown.
            Environment.ExitCode = (int)errorCode;
            Close?.Invoke(this, EventArgs.Empty);
        }

        private IConfigurationFlow CreateFlow(ApplicationConfiguration configuration)
        {
            switch (configuration.FlowType)
            {
                case FlowType.Calibrate:
                    // The calibration cases share one factory method and differ only in the
                    // CalibrationType passed, here recalibration.
                    return _configurationFlowFactory.CreateCalibrationFlow(CalibrationType.Recalibration);

                case FlowType.SetupDisplay:
                    // false: this setup display flow does not run within the resolve flow.
                    return _configurationFlowFactory.CreateSetupDisplayConfigurationFlow(false);

                case FlowType.CreateNewProfile:
                    return _configurationFlowFactory.CreateNewProfileFlow();

                case FlowType.ResolveConfiguration:
                    return _configurationFlowFactory.CreateResolveConfigurationFlow();

                case FlowType.EyePosition:
                    return _configurationFlowFactory.CreateEyePositionFlow();

                case FlowType.GuestCalibration:
                    return _configurationFlowFactory.CreateCalibrationFlow(CalibrationType.GuestCalibration);

                case FlowType.HardwareTest:
                    // Both hardware test cases pass the same sample count, sample time and timeout
                    // from the configuration; only the final flag differs, which turns monitor
                    // verification on in the case below.
                    return _configurationFlowFactory.CreateHardwareTestFlow(
                        configuration.HardwareTestRequiredSamples,
                        configuration.HardwareTestSampleTimeSeconds,
                        configuration.HardwareTestTimeoutSeconds,
                        false);

                case FlowType.HardwareTestWithMonitorVerification:
                    return _configurationFlowFactory.CreateHardwareTestFlow(
                        configuration.HardwareTestRequiredSamples,
                        configuration.HardwareTestSampleTimeSeconds,
                        configuration.HardwareTestTimeoutSeconds,
                        true);

                case FlowType.QuickCalibration:
                    return _configurationFlowFactory.CreateCalibrationFlow(CalibrationType.QuickCalibration);

                default:
                    throw new NotSupportedException("Unrecognized flow type");
            }
        }
    }
}
