/*
 * Code-behind for a controller image that highlights on hover. The ImageColor dependency property
 * holds the current brush. The handlers set it to the Highlighted resource on mouse enter, and to
 * Unhighlighted on initialization and mouse leave.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;


namespace Tobii.EyeX.Configuration.MonitorMapping.Views
{
    public  partial class EyeXController
    {
        /// <summary>
        /// Registered with a null default, so the image has no brush until OnInitialized assigns
        /// one.
        /// </summary>
        public static readonly DependencyProperty ImageColorProperty = DependencyProperty.Register("ImageColor", typeof(SolidColorBrush), typeof(EyeXController), new PropertyMetadata(null));

        public EyeXController()
        {
            InitializeComponent();
            // Setting the DataContext to the control itself lets the XAML bind to ImageColor
            // without naming a source.
            DataContext = this;
        }

        public SolidColorBrush ImageColor
        {
            get { return (SolidColorBrush)GetValue(ImageColorProperty); }
            set { SetValue(ImageColorProperty, value); }
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            ImageColor = (SolidColorBrush)Resources["Highlighted"];
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            ImageColor = (SolidColorBrush)Resources["Unhighlighted"];
        }

        /// <summary>
        /// Gives the initial unhighlighted colour before any mouse event can fire.
        /// </summary>
        private void OnInitialized(object sender, EventArgs e)
        {
            ImageColor = (SolidColorBrush)Resources["Unhighlighted"];
        }
    }
}
