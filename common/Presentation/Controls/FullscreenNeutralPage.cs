namespace Tobii.EyeX.Configuration.Common.Presentation.Controls
{
    using System.Windows;

    /// <summary>
    /// The full-screen page in neutral colours (display setup).
    /// </summary>
    public class FullscreenNeutralPage : FullscreenPatternBackgroundPage
    {
        static FullscreenNeutralPage()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(FullscreenNeutralPage),
                new FrameworkPropertyMetadata(typeof(FullscreenNeutralPage)));
        }
    }
}
