/*
 * Lists the kinds of vision correction a user can state, including none.
 */
namespace Tobii.EyeX.Configuration.Calibration
{
    public enum CorrectiveLens
    {
        // ReSharper disable InconsistentNaming
        Glasses,
        ContactLenses,
        None
        // ReSharper restore InconsistentNaming
    }
}
