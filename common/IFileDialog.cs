namespace Tobii.EyeX.Configuration.Common
{
    /// <summary>
    /// Asks the user for a file.
    /// </summary>
    public interface IFileDialog
    {
        /// <summary>
        /// Shows the dialog, starting at <paramref name="defaultFile"/> (may be empty).
        /// </summary>
        /// <param name="defaultExtension">The extension added to a name typed without one, e.g. ".xml".</param>
        /// <param name="filter">The file types offered, e.g. "XML Files (*.xml)|*.xml".</param>
        /// <param name="defaultFile">The file the dialog starts at.</param>
        /// <returns>The chosen file; null when the user cancelled.</returns>
        string Open(string defaultExtension, string filter, string defaultFile);
    }
}
