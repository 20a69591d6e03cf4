namespace Tobii.EyeX.Configuration.Common.Presentation.Controls
{
    using System.Windows;

    /// <summary>
    /// The full-screen page in the program's dark branded colours (calibration, eye positioning).
    /// </summary>
    public class FullscreenEyeXPage : FullscreenPatternBackgroundPage
    {
        static FullscreenEyeXPage()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(FullscreenEyeXPage),
                new FrameworkPropertyMetadata(typeof(FullscreenEyeXPage)));
        }
    }
}
