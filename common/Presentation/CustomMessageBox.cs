namespace Tobii.EyeX.Configuration.Common.Presentation
{
    using System.Linq;
    using System.Windows;

    /// <summary>
    /// The program's message box: it is shown over a window of the program, so that it stays in
    /// front of the full-screen windows instead of opening behind them.
    /// </summary>
    public static class CustomMessageBox
    {
        /// <summary>Shows the message over the program's active window.</summary>
        public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons)
        {
            return Show(null, message, caption, buttons, MessageBoxImage.None);
        }

        /// <summary>Shows the message with an image over the program's active window.</summary>
        public static MessageBoxResult Show(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            return Show(null, message, caption, buttons, image);
        }

        /// <summary>
        /// Shows the message over the given window; with none, over the program's active window.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            owner = owner ?? FindActiveWindow();
            return owner == null
                ? System.Windows.MessageBox.Show(message, caption, buttons, image)
                : System.Windows.MessageBox.Show(owner, message, caption, buttons, image);
        }

        private static Window FindActiveWindow()
        {
            var application = Application.Current;
            if (application == null)
            {
                return null;
            }

            var windows = application.Windows.OfType<Window>().ToList();
            return windows.FirstOrDefault(w => w.IsActive) ?? windows.LastOrDefault(w => w.IsVisible);
        }
    }
}
