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
        QuickCalibration
    }
}
