/*
 * Chooses which monitor an eye tracker's display device maps to, and defines the record that links
 * an eye tracker URL to a monitor instance id. GetMonitorInstanceId works down a fixed order: the
 * only monitor, then the selected id, then the persisted id, then the first monitor.
 * OpenDisplaySettings opens the Windows display control panel page.
 */
using System;
using System.Diagnostics;
using System.Linq;

using Tobii.Common.Logging;

using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.DisplayHandling;

namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public static class MonitorMappingHelper
    {
        public static bool DisplayDeviceContainsMonitor(IDisplayDevice displayDevice, string monitorInstanceId)
        {
            // A null device gives false through the null-conditional. SingleOrDefault throws if
            // two monitors share the id.
            return displayDevice?.DisplayMonitors.SingleOrDefault(x => x.MonitorInstanceId.Equals(monitorInstanceId)) != null;
        }

        public static string GetMonitorInstanceId(IDisplayDevice displayDevice, string selectedMonitorInstanceId, string persistedMonitorInstanceId)
        {
            if (displayDevice == null)
            {
                return null;
            }

            if (!displayDevice.DisplayMonitors.Any())
            {
                return null;
            }

            // A lone monitor wins even when the selected or persisted id names a different
            // monitor.
            if (displayDevice.DisplayMonitors.Count() == 1)
            {
                return displayDevice.DisplayMonitors.First().MonitorInstanceId;
            }

            // The selected id outranks the persisted one. Example: with monitors A and B, selected
            // C and persisted B, C is absent, so B is returned.
            if (selectedMonitorInstanceId != null && displayDevice.DisplayMonitors.Any(x => x.MonitorInstanceId.Equals(selectedMonitorInstanceId)))
            {
                return selectedMonitorInstanceId;
            }

            if (persistedMonitorInstanceId != null && displayDevice.DisplayMonitors.Any(x => x.MonitorInstanceId.Equals(persistedMonitorInstanceId)))
            {
                return persistedMonitorInstanceId;
            }

            // Could not find preffered monitor instance id. Return first one available.
            return displayDevice.DisplayMonitors.First().MonitorInstanceId;
        }

        public static void OpenDisplaySettings()
        {
            try
            {
                // Process.Start may return null, and the null-conditional handles that. Dispose
                // only releases the process handle and does not wait for the window.
                Process.Start("control.exe", "desk.cpl,Settings,@Settings")?.Dispose();
            }
            catch (Exception ex)
            {
                // Launch failures are logged and swallowed, so the caller never sees an exception.
                typeof(MonitorMappingHelper).LogError("MonitorMapping: Could not open Window's control panel display settings screen resolution page.", ex);
            }
        }
    }

    /// <summary>
    /// The URL and monitor id are fixed at construction, while size and offset stay settable. Size
    /// is a struct, so the two-argument constructor leaves a zero size, which the screen-plane
    /// factory treats as invalid.
    /// </summary>
    public sealed class EyeTrackerToMonitorMapping
    {
        public EyeTrackerToMonitorMapping(Common.EyeTrackerConnection.EyeTrackerUrl eyeTrackerUrl, string monitorInstanceId, Size monitorSizeMillimeters, Vector3 externalOffsetMillimeters)
        {
            EyeTrackerUrl = eyeTrackerUrl;
            MonitorInstanceId = monitorInstanceId;
            MonitorSizeMillimeters = monitorSizeMillimeters;
            ExternalOffsetMillimeters = externalOffsetMillimeters;
        }

        public EyeTrackerToMonitorMapping(Common.EyeTrackerConnection.EyeTrackerUrl eyeTrackerUrl, string monitorInstanceId)
        {
            EyeTrackerUrl = eyeTrackerUrl;
            MonitorInstanceId = monitorInstanceId;
        }

        public Common.EyeTrackerConnection.EyeTrackerUrl EyeTrackerUrl { get; }
        public string MonitorInstanceId { get; }
        public Size MonitorSizeMillimeters { get; set; }
        public Vector3 ExternalOffsetMillimeters { get; set; }
    }
}
