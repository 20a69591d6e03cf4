/*
 * Why a flow is reset: an error, or a calibration judged bad.
 */
namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    public enum ResetReason
    {
        Error,
        BadCalibration
    }
}
