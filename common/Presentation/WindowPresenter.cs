namespace Tobii.EyeX.Configuration.Common.Presentation
{
    using System;
    using System.Windows;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;

    /// <summary>
    /// The one place the flows and models open their windows through; the presenter that does the
    /// work is set once at start-up by <see cref="Initialize"/>.
    /// </summary>
    public static class WindowPresenter
    {
        private static IWindowPresenter _presenter;

        /// <summary>Sets the presenter that shows the windows.</summary>
        public static void Initialize(IWindowPresenter presenter)
        {
            _presenter = presenter;
        }

        /// <summary>
        /// Shows a new <typeparamref name="TWindow"/> with the given data context on the monitor with
        /// the given pixel bounds; <paramref name="onCancelledCallback"/> runs when the user closes it.
        /// </summary>
        public static void ShowWindowDialog<TWindow>(PixelRect screenBounds, object dataContext, Action onCancelledCallback)
            where TWindow : Window, new()
        {
            if (_presenter == null)
            {
                throw new InvalidOperationException("WindowPresenter.Initialize must be called before a window is shown.");
            }

            _presenter.ShowWindowDialog<TWindow>(screenBounds, dataContext, onCancelledCallback);
        }
    }
}
