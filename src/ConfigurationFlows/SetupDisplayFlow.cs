/*
 * Runs the display setup step by handing monitor mapping to a mapping model and reporting how it
 * ended. Run gets a display-setup configuration from the resolver, checks its eye tracker URL,
 * initialises the virtual screen and starts mapping for that tracker and its tracked monitor. The
 * mapping model's Completed event is turned into a ConfigurationResult and raised through Done.
 * Done can also fire straight from Run when the configuration cannot be used. Dispose unsubscribes
 * and disposes the mapping model, after which Close does nothing.
 */
using System;
using System.Globalization;
using Tobii.Common.Logging;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.DisplayHandling;

namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    public class SetupDisplayFlow : DisposableBase, IConfigurationFlow
    {
        private readonly IVirtualScreen _virtualScreen;
        /// <summary>
        /// Not readonly because Dispose sets it to null, which is why Close and Dispose both check
        /// for null.
        /// </summary>
        private DisplayHandling.IMappingModel _mappingModel;

        private readonly IFlowConfigurationResolver _configurationResolver;
        private InteractionEngine.SetupDisplayFlowConfiguration _configuration;

        public event EventHandler<ConfigurationResultEventArgs> Done;

        public SetupDisplayFlow(IVirtualScreen virtualScreen,DisplayHandling.IMappingModel mappingModel, IFlowConfigurationResolver configurationResolver)
        {
            _virtualScreen = virtualScreen;

            _mappingModel = mappingModel;
            // Subscribed once for the object's lifetime and removed only in Dispose, so calling
            // Run again does not add another handler.
            _mappingModel.Completed += MonitorMappingModelOnDone;

            _configurationResolver = configurationResolver;
        }
        public FlowType Type { get { return FlowType.SetupDisplay; } }

        public bool IsWithinResolveFlow { get; set; }

        public void Run(EyeTrackerUrl eyeTrackerUri)
        {
            _configuration = _configurationResolver.GetDisplaySetupConfiguration();
            if (_configuration == null)
            {
                this.LogError("SetupDisplayFlow: Failed to start as no valid initial configuration could be accessed from Interaction Engine");
                HandleDone(ConfigurationResult.InteractionEngineFailed);
                return;
            }

            // A null argument skips this check, and the flow then uses whatever tracker the
            // configuration names. A mismatch ends the flow with the same result as a missing
            // configuration.
            if (eyeTrackerUri != null && _configuration.EyeTrackerUrl != eyeTrackerUri)
            {
                this.LogError("SetupDisplayFlow: Eye tracker url does not match the tracker url argument");
                HandleDone(ConfigurationResult.InteractionEngineFailed);
                return;
            }

            // Unlike the two cases above, this throws instead of raising Done, so the caller gets
            // an exception rather than a result.
            if (_configuration.EyeTrackerUrl == null)
            {
                throw new InvalidOperationException("Eye tracker url must be defined before starting setup display flow");
            }

            _virtualScreen.Init();
            _mappingModel.StartMapping(_configuration.EyeTrackerUrl, _configuration.TrackedMonitorInstanceId);
        }

        public void Close()
        {
            this.LogInfo("Close window for monitor mapping");

            if (_mappingModel != null)
            {
                _mappingModel.Close();
            }
        }

        protected override void Dispose(bool isDisposingManagedResources)
        {
            if (_mappingModel == null)
            {
                return;
            }

            this.LogInfo("Dosposing Mapping model");
            _mappingModel.Completed -= MonitorMappingModelOnDone;
            _mappingModel.Dispose();
            _mappingModel = null;
        }

        private void MonitorMappingModelOnDone(object sender, GenericEventArgs<MappingResult> genericEventArgs)
        {
            // Both FatalError and Error become ConfigurationResult.Error, so listeners cannot tell
            // them apart. Any other value throws from inside the event handler.
            switch (genericEventArgs.Argument)
            {
                case MappingResult.Aborted:

                    HandleDone(ConfigurationResult.Aborted);
                    break;

                case MappingResult.Error:
                    HandleDone(ConfigurationResult.Error);
                    break;

                case MappingResult.FatalError:
                    HandleDone(ConfigurationResult.Error);
                    break;

                case MappingResult.Success:
                    HandleDone(ConfigurationResult.Success);
                    break;

                default:
                    throw new ArgumentOutOfRangeException("Unsupported ConfigurationResult:  " + genericEventArgs.Argument);
            }
        }

        private void HandleDone(ConfigurationResult result)
        {
            this.LogInfo(String.Format(CultureInfo.InvariantCulture, "Completed setup display with result {0}", result));
            // Raised synchronously on the calling thread, from either Run or the mapping model's
            // Completed event. With no subscribers, the result is only logged.
            if (Done != null) Done(this, new ConfigurationResultEventArgs(result));
        }

    }
}
