/*
 * Chooses whether the eye-positioning view is closed by the user or by a valid eye position.
 */
namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    public enum EyePositioningCloseStrategy
    {
        ClosableByUser,
        ClosedIfValidEyePosition
    }
}
