/*
 * Identifies each configuration flow; IConfigurationFlow.Type returns one of these values so
 * callers can tell which flow reported Done.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    public enum FlowType
    {
        CreateNewProfile,
        Calibrate,
        SetupDisplay,
        ResolveConfiguration,
        EyePosition,
        GuestCalibration,
        HardwareTest,
        HardwareTestWithMonitorVerification,
        QuickCalibration,
        // The flows of another version name these two; the command line starts neither.
        AdvancedMapping,
        FirmwareUpgrade
    }
}
