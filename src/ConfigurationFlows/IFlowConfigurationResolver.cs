/*
 * Supplies the configuration object each flow needs. Calibration configuration depends on the
 * calibration type, and NewProfileViewModel.Init receives one.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    using InteractionEngine;

    public interface IFlowConfigurationResolver
    {
        ResolveFlowConfiguration GetResolveFlowConfiguration();
        CalibrationFlowConfiguration GetCalibrationConfiguration(CalibrationType calibrationType);
        EyePositioningFlowConfiguration GetEyePositioningConfiguration();
        SetupDisplayFlowConfiguration GetDisplaySetupConfiguration();
    }
}
