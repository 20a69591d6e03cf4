namespace Tobii.EyeX.Configuration.Common.Presentation.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// A page that fills its window: its content over a background with a dotted pattern, whose
    /// opacity the views animate. Its template is in Themes/Generic.xaml.
    /// </summary>
    public class FullscreenPatternBackgroundPage : ContentControl
    {
        /// <summary>The opacity of the dotted pattern, from 0 (hidden) to 1.</summary>
        public static readonly DependencyProperty DottedBackgroundOpacityProperty = DependencyProperty.Register(
            "DottedBackgroundOpacity",
            typeof(double),
            typeof(FullscreenPatternBackgroundPage),
            new FrameworkPropertyMetadata(1d));

        static FullscreenPatternBackgroundPage()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(FullscreenPatternBackgroundPage),
                new FrameworkPropertyMetadata(typeof(FullscreenPatternBackgroundPage)));
        }

        public double DottedBackgroundOpacity
        {
            get { return (double)GetValue(DottedBackgroundOpacityProperty); }
            set { SetValue(DottedBackgroundOpacityProperty, value); }
        }
    }
}
