namespace Tobii.EyeX.Configuration.Common.MessageBox
{
    using System.Windows;
    using Tobii.EyeX.Configuration.Common.Presentation;

    /// <summary>
    /// Shows a model's message box request over the window of the element that handles it and
    /// hands the user's answer to the request's callback.
    /// </summary>
    public static class MessageBoxPresenter
    {
        /// <summary>
        /// Shows the message box over the window that holds <paramref name="owner"/>; with no owner,
        /// over the program's active window.
        /// </summary>
        public static void ShowMessageBox(DependencyObject owner, MessageBoxEventArgs args)
        {
            var ownerWindow = owner == null ? null : owner as Window ?? Window.GetWindow(owner);
            var result = CustomMessageBox.Show(ownerWindow, args.Message, args.Caption, args.Buttons, args.Image);
            args.Callback?.Invoke(result);
        }
    }
}
