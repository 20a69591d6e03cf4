namespace Tobii.EyeX.Configuration.Common.MessageBox
{
    using System;
    using System.Windows;

    /// <summary>
    /// Makes the message box requests that the models raise.
    /// </summary>
    public static class MessageBoxEventArgsFactory
    {
        /// <summary>A question with Yes and No buttons; the answer goes to the callback.</summary>
        public static MessageBoxEventArgs CreateYesNoMessageBoxEventArgs(string message, string caption, MessageBoxImage image, Action<MessageBoxResult> callback)
        {
            return new MessageBoxEventArgs(message, caption, MessageBoxButton.YesNo, image, callback);
        }
    }
}
