namespace Tobii.EyeX.Configuration.Common.Presentation
{
    using System;
    using System.Windows;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;

    /// <summary>
    /// Shows the program's windows on a monitor; <see cref="WindowPresenter"/> hands its calls to one.
    /// </summary>
    public interface IWindowPresenter
    {
        /// <summary>
        /// Shows a new <typeparamref name="TWindow"/> with the given data context over the monitor's
        /// pixel bounds, modally, and calls <paramref name="onCancelledCallback"/> when the user closes it.
        /// </summary>
        void ShowWindowDialog<TWindow>(PixelRect screenBounds, object dataContext, Action onCancelledCallback)
            where TWindow : Window, new();
    }
}
