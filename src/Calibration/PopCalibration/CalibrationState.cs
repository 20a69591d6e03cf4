/*
 * The stages of a calibration, from Init through a single-point pass and two three-point passes to
 * Completed.
 */
namespace Tobii.EyeX.Configuration.Calibration.PopCalibration
{
    public enum CalibrationState
    {
        Init,
        FirstCalibrationSinglePoint,
        SecondCalibrationThreePoints,
        ThirdCalibrationThreePoints,
        Completed
    }
}
