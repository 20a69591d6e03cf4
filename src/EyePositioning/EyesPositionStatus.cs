/*
 * Guidance for the user's head position, with Valid once no correction is needed.
 */
namespace Tobii.EyeX.Configuration.EyePositioning
{
    public enum EyesPositionStatus
    {
        CannotTrackBothEyes,
        MoveCloser,
        LeanBack,
        MoveRight,
        MoveLeft,
        MoveDown,
        MoveUp,
        Valid
    }
}
