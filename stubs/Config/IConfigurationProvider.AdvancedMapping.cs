// Stand-in for the device maker's configuration library, which cannot be had: what the configuration store answers.
namespace Tobii.EyeX.Config
{
    using System;

    public partial interface IConfigurationProvider
    {
        /// <summary>The tracker used when none is named; null when none is set.</summary>
        Uri GetDefaultEyeTrackerUrl();

        /// <summary>The monitor the tracker is mounted on; null when none is set.</summary>
        PhysicalMonitorInstanceId GetMonitorInstanceId(Uri eyeTrackerUrl);
    }
}
