/*
 * The three states a calibration process view can take.
 */
namespace Tobii.EyeX.Configuration.Calibration.Views
{
    public enum CalibrationProcessViewState
    {
        Intro,
        Stimuli,
        Waiting,
    }
}
