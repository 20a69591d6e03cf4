// Stand-in for the device maker's configuration library, which cannot be had: the configuration store.
namespace Tobii.EyeX.Config
{
    using System;

    /// <summary>
    /// The stored configuration: default tracker, the monitor each tracker is bound to. Partial: each caller's
    /// members may be declared in a file of their own.
    /// </summary>
    public partial interface IConfigurationProvider
    {
        void SetDefaultEyeTrackerUrl(Uri eyeTrackerUrl);

        void SetPhysicalMonitorInstanceId(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId);

        /// <summary>Checks the stored configuration against the connected devices.</summary>
        ConfigurationStatus Validate();
    }
}
