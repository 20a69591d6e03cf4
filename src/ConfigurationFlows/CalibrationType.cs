/*
 * The kinds of calibration a flow can run, including guest and quick variants.
 */
namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    public enum CalibrationType
    {
        Recalibration,
        NewProfile,
        GuestCalibration,
        QuickCalibration
    }
}
