namespace Tobii.EyeX.Configuration.Common.Presentation
{
    /// <summary>
    /// Asks the user through a message box; lets the page models ask without knowing the views.
    /// </summary>
    public interface IDialog
    {
        /// <summary>Shows a message with one button and waits until the user closes it.</summary>
        void ShowOk(string message, string caption, string buttonText, MessageBoxIcon icon);

        /// <summary>Asks a yes-or-no question and returns the answer.</summary>
        MessageBoxResponse ShowYesNoDialog(string message, string caption, MessageBoxIcon icon);
    }
}
