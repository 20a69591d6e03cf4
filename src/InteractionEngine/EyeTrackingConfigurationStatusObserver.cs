/*
 * Observes the engine state path "eyeTracking.configurationStatus" and exposes it as an
 * EyeTrackingConfigurationStatus through the base observer.
 */
namespace Tobii.EyeX.Configuration.InteractionEngine
{
    using Tobii.Interaction;
    using Tobii.Interaction.Framework;
    using Tobii.Interaction.Model;

    public class EyeTrackingConfigurationStatusObserver : EngineStateObserver<EyeTrackingConfigurationStatus>, IEyeTrackingConfigurationStatusObserver
    {
        public EyeTrackingConfigurationStatusObserver(IContext context)
            : base(context, "eyeTracking.configurationStatus")
        {
        }
    }
}
