// Stand-in for the device maker's configuration library (namespace P.Config), which cannot be had.
namespace Tobii.EyeX.Config
{
    using System;

    /// <summary>
    ///     The persistent configuration of the eye trackers: the default tracker and the monitor each
    ///     tracker is mounted on.
    /// </summary>
    public interface IConfigurationProvider
    {
        /// <summary>The tracker used when none is named; null when none is set.</summary>
        Uri GetDefaultEyeTrackerUrl();

        void SetDefaultEyeTrackerUrl(Uri eyeTrackerUrl);

        /// <summary>The monitor the tracker is mounted on; null when none is set.</summary>
        PhysicalMonitorInstanceId GetMonitorInstanceId(Uri eyeTrackerUrl);

        void SetPhysicalMonitorInstanceId(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId);
    }
}
