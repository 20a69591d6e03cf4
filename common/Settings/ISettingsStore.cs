namespace Tobii.EyeX.Configuration.Common.Settings
{
    /// <summary>
    /// The program's persistent settings, handed to the code that loads stored display mappings.
    /// </summary>
    public interface ISettingsStore
    {
    }
}
