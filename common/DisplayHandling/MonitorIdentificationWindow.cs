namespace Tobii.EyeX.Configuration.Common.DisplayHandling
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;

    /// <summary>
    /// A borderless window that shows a display's name in large letters over that display, so the
    /// user can tell which display is which. It closes by itself after a few seconds, or on a click.
    /// </summary>
    public class MonitorIdentificationWindow : Window
    {
        private static readonly TimeSpan DisplayTime = TimeSpan.FromSeconds(3);

        private readonly DispatcherTimer _closeTimer;

        private MonitorIdentificationWindow(string presentationName, Rect diuBounds)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = diuBounds.Left;
            Top = diuBounds.Top;
            Width = diuBounds.Width;
            Height = diuBounds.Height;

            Content = new Viewbox
            {
                Margin = new Thickness(diuBounds.Height / 4),
                Child = new TextBlock
                {
                    Text = presentationName,
                    Foreground = Brushes.White,
                    Background = new SolidColorBrush(Color.FromArgb(0xC0, 0, 0, 0)),
                    Padding = new Thickness(8, 2, 8, 2)
                }
            };

            MouseDown += (sender, args) => Close();
            _closeTimer = new DispatcherTimer { Interval = DisplayTime };
            _closeTimer.Tick += (sender, args) => Close();
            Closed += (sender, args) => _closeTimer.Stop();
        }

        /// <summary>
        /// Shows the display's name over the display with the given bounds, in device-independent units.
        /// </summary>
        public static void Display(string presentationName, Rect diuBounds)
        {
            var window = new MonitorIdentificationWindow(presentationName, diuBounds);
            window.Show();
            window._closeTimer.Start();
        }
    }
}
