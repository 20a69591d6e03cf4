/*
 * Creates each kind of configuration flow as a disposable IConfigurationFlow, ready for Run.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    public interface IConfigurationFlowFactory
    {
        IConfigurationFlow CreateSetupDisplayConfigurationFlow(bool isWithinResolveFlow = false);
        IConfigurationFlow CreateCalibrationFlow(CalibrationType calibrationType);
        IConfigurationFlow CreateNewProfileFlow();
        IConfigurationFlow CreateResolveConfigurationFlow();
        IConfigurationFlow CreateEyePositionFlow();

        /// <summary>
        /// The sample count and the two times match the arguments of
        /// IGazeDataValidator.StartValidation; the flag turns on monitor verification.
        /// </summary>
        IConfigurationFlow CreateHardwareTestFlow(int requiredSamples, int sampleTimeSeconds, int timeoutSeconds, bool performMonitorValidation);
    }
}
