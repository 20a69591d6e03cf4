// Stand-in for the device maker's native configuration library, which cannot be had: what it knows of the monitors
// and the trackers built into them, answered from the simulated tracker's settings (see
// StreamEngine/EyeTrackerSettings: monitor_instance_id, integrated_monitor), and its store of the display mappings of
// the other versions, which is the library's own service and stores nothing here.
namespace Tobii.TetConfig
{
    using Tobii.StreamEngine;

    /// <summary>
    /// The calls of the native configuration library that the program makes for what only that library knows.
    /// </summary>
    public static class TetConfigLibrary
    {
        /// <summary>
        /// Whether the monitor can be taken away from its tracker: every monitor but the one with the tracker built in.
        /// </summary>
        public static bool MonitorIsRemovable(string monitorInstanceId)
        {
            return monitorInstanceId != EyeTrackerSettings.Load().MonitorInstanceId;
        }

        /// <summary>
        /// The instance id of the monitor that has the tracker at the URL built in; null when none has.
        /// </summary>
        public static string GetMonitorThatContainsTracker(string eyeTrackerUrl)
        {
            var settings = SimulatedEyeTracker.SettingsAt(eyeTrackerUrl);
            return string.IsNullOrEmpty(settings?.MonitorInstanceId) ? null : settings.MonitorInstanceId;
        }

        /// <summary>
        /// Whether the maker's monitor with an integrated tracker is connected.
        /// </summary>
        public static bool IsIntegratedMonitorConnected()
        {
            return EyeTrackerSettings.Load().IntegratedMonitor;
        }

        /// <summary>
        /// Stores a display mapping of the other versions in the library's service; false: not stored (the service is
        /// not installed here).
        /// </summary>
        public static bool TryStoreMapping(string eyeTrackerUrl, string monitorInstanceId)
        {
            return false;
        }
    }
}
