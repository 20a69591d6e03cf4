namespace Tobii.EyeX.Configuration.Common
{
    /// <summary>
    /// Asks for a file to write, with the system's save dialog; it asks before replacing a file.
    /// </summary>
    public class SaveFileDialog : IFileDialog
    {
        public string Open(string defaultExtension, string filter, string defaultFile)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog { OverwritePrompt = true };
            return FileDialogs.Show(dialog, defaultExtension, filter, defaultFile);
        }
    }
}
