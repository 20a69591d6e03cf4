/*
 * Lists the ways a calibration run can end, from success to abort.
 */
namespace Tobii.EyeX.Configuration.Calibration
{
    public enum CalibrationResult
    {
        Success,
        AllPointsFailed,
        CalibrationError,
        ConnectionError,
        Aborted
    }
}
