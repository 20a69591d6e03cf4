namespace Tobii.EyeX.Configuration.Common
{
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// What the open and save dialogs share: they start in the folder of the default file, with
    /// its name filled in.
    /// </summary>
    internal static class FileDialogs
    {
        internal static string Show(FileDialog dialog, string defaultExtension, string filter, string defaultFile)
        {
            dialog.DefaultExt = defaultExtension;
            dialog.Filter = filter;
            if (!string.IsNullOrEmpty(defaultFile))
            {
                var folder = Path.GetDirectoryName(defaultFile);
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    dialog.InitialDirectory = folder;
                }

                dialog.FileName = Path.GetFileName(defaultFile);
            }

            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
    }
}
