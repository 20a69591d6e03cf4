namespace Tobii.EyeX.Configuration
{
    using Common.EyeTrackerConnection;
    using EyeTrackerConnection;

    /// <summary>
    /// Hands the program's licence key (<see cref="PayPerUseKeyProvider.OemSoftwareKey"/>) to the trackers it opens.
    /// </summary>
    public class ConfigurationLicenseKeyProvider : ILicenseKeyProvider
    {
        public string[] GetLicenseKeys()
        {
            return new[] { PayPerUseKeyProvider.OemSoftwareKey.Key };
        }
    }
}
