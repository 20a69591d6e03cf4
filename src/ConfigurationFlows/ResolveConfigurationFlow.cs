/*
 * Works out which configuration step a tracker needs and runs it as a child flow. Run loads a
 * resolve configuration and rejects a missing configuration, a mismatched tracker URL or an
 * UnspecifiedError status. InitAndRunFlow then dispatches on the status: an invalid monitor
 * configuration starts a setup-display flow, and not calibrated starts a new-profile or
 * recalibration flow. Stable and starting-up statuses finish with NothingToDo. After a successful
 * display setup, the flow asks for validation, polls for up to two seconds until the status
 * changes, and dispatches again. _currentFlow holds the one active child, and child results are
 * forwarded through Done.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Calibration;

    using Common;
    using Common.EyeTrackerConnection;

    using InteractionEngine;

    using Tobii.Common.Logging;
    using Tobii.EyeX.Common;
    using Tobii.Interaction;
    using Tobii.Interaction.Framework;

    public class ResolveConfigurationFlow : DisposableBase, IConfigurationFlow
    {
        /// <summary>
        /// This caps the polling after display setup. With a 100 ms sleep between reads, that
        /// allows about 20 status checks.
        /// </summary>
        private const int TimeoutMsToWaitForValidation = 2000;
        private readonly IConfigurationFlowFactory _configurationFlowFactory;
        private readonly IInvoker _invoker;
        private readonly IFlowConfigurationResolver _configurationResolver;
        private readonly IInteractionStateProvider _interactionStateProvider;
        private readonly IValidateConfigurationNotifier _validateConfigurationNotifier;
        /// <summary>
        /// Holds the active child flow. A setup-display child is subscribed to SetupDisplayFlowDone
        /// and any other child to AllFlowDone, and DisposeFlow relies on that split when it
        /// unsubscribes.
        /// </summary>
        private IConfigurationFlow _currentFlow;
        /// <summary>
        /// Assigned in Run. InitAndRunFlow reads the tracker URL and profile name from it,
        /// including when it is re-entered after display setup.
        /// </summary>
        private ResolveFlowConfiguration _configuration;

        public event EventHandler<ConfigurationResultEventArgs> Done;

        public ResolveConfigurationFlow(IConfigurationFlowFactory configurationFlowFactory, IInvoker invoker, IFlowConfigurationResolver configurationResolver, IInteractionStateProvider interactionStateProvider, IValidateConfigurationNotifier validateConfigurationNotifier)
        {
            _configurationFlowFactory = configurationFlowFactory;
            _invoker = invoker;
            _configurationResolver = configurationResolver;
            _interactionStateProvider = interactionStateProvider;
            _validateConfigurationNotifier = validateConfigurationNotifier;
        }

        protected override void Dispose(bool disposeManaged)
        {
            // Only the current child is disposed here, and the field is left as it was.
            DisposeFlow(_currentFlow);
        }

        public FlowType Type
        {
            get
            {
                return FlowType.ResolveConfiguration;
            }
        }

        public void Run(EyeTrackerUrl eyeTrackerUri)
        {
            this._configuration = this._configurationResolver.GetResolveFlowConfiguration();
            if (_configuration == null)
            {
                this.LogError("ResolveFlow: Failed to start as no valid initial configuration could be accessed from Interaction Engine");
                HandleDone(ConfigurationResult.UnspecifiedError);
                return;
            }

            // A null argument accepts the configured tracker. A non-null argument must equal it.
            if (eyeTrackerUri != null && _configuration.EyeTrackerUrl != eyeTrackerUri)
            {
                this.LogError("ResolveFlow: Eye tracker url does not match the tracker url argument");
                HandleDone(ConfigurationResult.UnspecifiedError);
                return;
            }

            // UnspecifiedError is stopped here and reported as UnspecifiedError, so the
            // NothingToDo branch for this status in InitAndRunFlow is not reached from Run.
            if (_configuration.ConfigurationStatus == EyeTrackingConfigurationStatus.UnspecifiedError)
            {
                this.LogError("ResolveConfigurationFlow: Configuration status is unspecified error or we don't get a valid value from interaction engine..nothing to do");
                HandleDone(ConfigurationResult.UnspecifiedError);
                return;
            }

            InitAndRunFlow(_configuration.ConfigurationStatus);
        }
        
        private void InitAndRunFlow(EyeTrackingConfigurationStatus configurationStatus)
        {
            this.LogInfo(string.Format("Init and run configuration flow for status {0}", configurationStatus));

            switch (configurationStatus)
            {
                case EyeTrackingConfigurationStatus.InvalidMonitorConfiguration:
                    DisposeCurrentFlow();
                    // The new child replaces any previous one, which is disposed synchronously on
                    // the line above.
                    _currentFlow = _configurationFlowFactory.CreateSetupDisplayConfigurationFlow(false);
                    // With this handler, a successful display setup leads to another status check
                    // and dispatch instead of finishing the resolve flow.
                    _currentFlow.Done += SetupDisplayFlowDone;
                    _currentFlow.Run(_configuration.EyeTrackerUrl);
                    break;
                case EyeTrackingConfigurationStatus.NotCalibrated:
                    // This case can be reached through SetupDisplayFlowDone while the
                    // setup-display flow is still current. The old flow is disposed about one
                    // second later, but the new flow starts straight away.
                    if (_currentFlow != null)
                    {
                        var previousFlow = _currentFlow;

                        //We need a "little delay" here otherwise we end up having this error in the OSD.
                        // ""Error! Could not access SCP module! An error occurred while preparing
                        // the calibration".
                        // This error causes the eye tracker to be disconnected which results in a configuration status of "StartingUp"
                        // which doesn't cause a ResolveFlow to start again => an infinitum :)
                        Task.Delay(1000).ContinueWith(t =>
                        {
                            // The delay continuation may run on a pool thread, so disposal is
                            // marshalled back through the invoker.
                            _invoker.BeginInvoke(() => { DisposeFlow(previousFlow); });
                        });
                    }
                
                    // A null or empty profile name starts a new-profile flow. Otherwise the named
                    // profile is recalibrated.
                    _currentFlow = string.IsNullOrEmpty(_configuration.ProfileName) ? _configurationFlowFactory.CreateNewProfileFlow() : _configurationFlowFactory.CreateCalibrationFlow(CalibrationType.Recalibration);
                    _currentFlow.Done += AllFlowDone;
                    _currentFlow.Run(_configuration.EyeTrackerUrl);
                    break;
                // These statuses dispose any child and report NothingToDo.
                case EyeTrackingConfigurationStatus.Stable:
                case EyeTrackingConfigurationStatus.UnspecifiedError:
                case EyeTrackingConfigurationStatus.StartingUp:
                    this.LogInfo(string.Format("ResolveConfigurationFlow: Configuration status is {0}. Nothing to do for resolve flow.", configurationStatus));
                    DisposeCurrentFlow();
                    HandleDone(ConfigurationResult.NothingToDo);
                    break;
                default:
                    // Any status not listed above throws instead of being ignored.
                    throw new ArgumentOutOfRangeException("configurationStatus", configurationStatus, null);
            }
        }

        private void SetupDisplayFlowDone(object sender, ConfigurationResultEventArgs eventArgs)
        {
            this.LogInfo("ResolveConfigurationFlow: setup display flow done");

            // A setup result other than Success, such as Aborted, is forwarded unchanged and ends
            // the resolve flow.
            if (eventArgs.ConfigurationResult != ConfigurationResult.Success)
            {
                this.LogWarning("ResolveConfigurationFlow: setup display flow failed with error code " + eventArgs.ConfigurationResult);
                HandleDone(eventArgs.ConfigurationResult);
                return;
            }

            // When setup display has been completed, we should validate the configuration in order to find out that we are in a valid configuration state. 
            // Otherwise, our resolve flow might say "not calibrated" -> trigger a calibration flow that will fail since we are not yet in a valid configuration state.

            _validateConfigurationNotifier.ValidateConfiguration();

            EyeTrackingConfigurationStatus newConfigurationStatus;
            // The token source cancels itself after 2000 ms, and the polling blocks the calling
            // thread for up to that long.
            using (var cancellationTokenSource = new CancellationTokenSource(TimeoutMsToWaitForValidation))
            {
                if (!TryWaitForConfigurationStatusToChangeFromInvalidMonitorConfiguration(cancellationTokenSource.Token, out newConfigurationStatus))
                {
                    this.LogWarning("ResolveConfigurationFlow: resolve flow can not continue as we are still in configuration status Invalid Monitor Configuration");
                    // On timeout this forwards the setup flow's result, which is Success at this
                    // point.
                    HandleDone(eventArgs.ConfigurationResult);
                    return;
                }
            }

            // Dispatch runs again with the fresh status. For example, NotCalibrated starts a
            // calibration flow, and Stable reports NothingToDo.
            InitAndRunFlow(newConfigurationStatus);
        }

        /// <summary>
        /// Returns true at the first successful read whose status is not
        /// InvalidMonitorConfiguration, and failed reads are retried. The token is checked only
        /// between polls, so the wait can run past the timeout by one sleep plus one read.
        /// </summary>
        private bool TryWaitForConfigurationStatusToChangeFromInvalidMonitorConfiguration(CancellationToken token, out EyeTrackingConfigurationStatus newConfigurationStatus)
        {
            while (!token.IsCancellationRequested)
            {
                if (_interactionStateProvider.TryGetEyeTrackingConfigurationStatus(out newConfigurationStatus) && newConfigurationStatus != EyeTrackingConfigurationStatus.InvalidMonitorConfiguration)
                {
                    return true;
                }

                Thread.Sleep(100);
            }

            // The out parameter must be assigned on every path, so on timeout it reports the
            // status that was being waited out.
            newConfigurationStatus = EyeTrackingConfigurationStatus.InvalidMonitorConfiguration;
            return false;
        }

        /// <summary>
        /// Clearing the field keeps later paths from disposing the same child a second time.
        /// </summary>
        private void DisposeCurrentFlow()
        {
            if (_currentFlow == null)
            {
                return;
            }

            DisposeFlow(_currentFlow);
            _currentFlow = null;
        }

        private void DisposeFlow(IConfigurationFlow configurationFlow)
        {
            if (configurationFlow == null)
            {
                return;
            }

            this.LogInfo(string.Format("Dispose flow {0}", configurationFlow.Type));

            // A setup-display flow is closed before disposal and unsubscribed from
            // SetupDisplayFlowDone. Every other flow is unsubscribed from AllFlowDone.
            if (configurationFlow.Type == FlowType.SetupDisplay)
            {
                // The type check rests on the Type property, so the as-cast skips Close when the
                // object is not actually a SetupDisplayFlow.
                var setupDisplayFlow = configurationFlow as SetupDisplayFlow;
                if (setupDisplayFlow != null)
                {
                    setupDisplayFlow.Close();
                }
                configurationFlow.Done -= SetupDisplayFlowDone;
            }
            else
            {
                configurationFlow.Done -= AllFlowDone;
            }

            configurationFlow.Dispose();
        }

        /// <summary>
        /// Results from new-profile and calibration children are passed through without mapping.
        /// </summary>
        private void AllFlowDone(object sender, ConfigurationResultEventArgs eventArgs)
        {
            HandleDone(eventArgs.ConfigurationResult);
        }

        private void HandleDone(ConfigurationResult result)
        {
            this.LogInfo("ResolveConfigurationFlow: Done");

            // The local copy guards against a subscriber detaching between the null check and the
            // call.
            var handler = Done;
            if (handler != null)
            {
                handler(this, new ConfigurationResultEventArgs(result));
            }
        }

    }
}
