// Stand-in for the device maker's configuration library, which cannot be had: the configuration's status.
namespace Tobii.EyeX.Config
{
    /// <summary>
    /// What validating the stored configuration found.
    /// </summary>
    public enum ConfigurationStatus
    {
        Ok,
        BOUND_NEW_DEVICE
    }
}
