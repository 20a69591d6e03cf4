namespace Tobii.EyeX.Configuration.InteractionEngine
{
    using Tobii.Interaction;
    using Tobii.Interaction.Framework;

    /// <summary>
    /// Observes the engine's eye tracking configuration status.
    /// </summary>
    public interface IEyeTrackingConfigurationStatusObserver : IEngineStateObserver<EyeTrackingConfigurationStatus>
    {
    }
}
