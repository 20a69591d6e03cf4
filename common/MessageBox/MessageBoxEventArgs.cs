namespace Tobii.EyeX.Configuration.Common.MessageBox
{
    using System;
    using System.Windows;

    /// <summary>
    /// A model's request for a message box: what it says, its buttons and image, and what to do
    /// with the user's answer. The view shows it through <see cref="MessageBoxPresenter"/>.
    /// </summary>
    public class MessageBoxEventArgs : EventArgs
    {
        public MessageBoxEventArgs(string message, string caption, MessageBoxButton buttons, MessageBoxImage image, Action<MessageBoxResult> callback)
        {
            Message = message;
            Caption = caption;
            Buttons = buttons;
            Image = image;
            Callback = callback;
        }

        public string Message { get; }

        public string Caption { get; }

        public MessageBoxButton Buttons { get; }

        public MessageBoxImage Image { get; }

        /// <summary>Receives the user's answer; may be null.</summary>
        public Action<MessageBoxResult> Callback { get; }
    }
}
