namespace Tobii.EyeX.Configuration.Common
{
    /// <summary>
    /// Asks for an existing file to read, with the system's open dialog.
    /// </summary>
    public class OpenFileDialog : IFileDialog
    {
        public string Open(string defaultExtension, string filter, string defaultFile)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { CheckFileExists = true };
            return FileDialogs.Show(dialog, defaultExtension, filter, defaultFile);
        }
    }
}
