namespace Tobii.EyeX.Configuration.Common.EyeTrackerConnection
{
    /// <summary>
    /// Gives the licence keys handed to an eye tracker when it is opened.
    /// </summary>
    public interface ILicenseKeyProvider
    {
        string[] GetLicenseKeys();
    }
}
