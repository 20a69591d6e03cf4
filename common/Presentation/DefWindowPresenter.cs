namespace Tobii.EyeX.Configuration.Common.Presentation
{
    using System;
    using System.Windows;
    using System.Windows.Interop;
    using Tobii.Common.Logging;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;

    /// <summary>
    /// Shows a window modally over a monitor's bounds. A window that the user closes (its close
    /// button or Alt+F4) counts as cancelled; a window that closes itself because its model asked
    /// it to does not.
    /// </summary>
    public class DefWindowPresenter : IWindowPresenter
    {
        private const int WmSysCommand = 0x0112;
        private const int ScClose = 0xF060;

        public void ShowWindowDialog<TWindow>(PixelRect screenBounds, object dataContext, Action onCancelledCallback)
            where TWindow : Window, new()
        {
            var window = new TWindow { DataContext = dataContext };

            // The window's handle is made before it is shown, so the monitor's pixels can be turned
            // into the window's device-independent units.
            var handle = new WindowInteropHelper(window).EnsureHandle();
            var bounds = screenBounds.ToDiuRect(window);
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = bounds.Left;
            window.Top = bounds.Top;
            window.Width = bounds.Width;
            window.Height = bounds.Height;

            var closedByUser = false;
            var source = HwndSource.FromHwnd(handle);
            source?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
                {
                    // The close button, the system menu and Alt+F4 all arrive as SC_CLOSE; the
                    // window's own Close() does not.
                    if (msg == WmSysCommand && (wParam.ToInt64() & 0xFFF0) == ScClose)
                    {
                        closedByUser = true;
                    }

                    return IntPtr.Zero;
                });
            window.Closing += (sender, args) =>
                {
                    // A close that the window refused leaves it open: it has not been cancelled.
                    if (args.Cancel)
                    {
                        closedByUser = false;
                    }
                };

            this.LogInfo("Showing " + typeof(TWindow).Name + " on " + screenBounds);
            window.ShowDialog();

            if (closedByUser)
            {
                this.LogInfo(typeof(TWindow).Name + " was closed by the user");
                onCancelledCallback?.Invoke();
            }
        }
    }
}
