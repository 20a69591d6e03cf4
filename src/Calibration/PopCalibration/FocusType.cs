/*
 * Tells apart three focus cases: gained, lost and kept.
 */
namespace Tobii.EyeX.Configuration.Calibration.PopCalibration
{
    public enum FocusType
    {
        Gained,
        Lost,
        Maintained
    }
}
