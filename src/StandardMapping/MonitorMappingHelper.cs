/*
 * Helpers for choosing among a display device's monitors and for opening the system display
 * settings page. GetMonitorInstanceId picks the only monitor if there is one, otherwise the
 * selected id, then the persisted id, each only if the device has it, and finally the first
 * monitor.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Tobii.Common.Logging;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.DisplayHandling;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public static class MonitorMappingHelper
    {
        public static bool DisplayDeviceContainsMonitor(IDisplayDevice displayDevice,
            PhysicalMonitorInstanceId monitorInstanceId)
        {
            // A null device yields false through the null-conditional; SingleOrDefault throws
            // InvalidOperationException if more than one monitor matches the id.
            var displayMonitor = displayDevice?.DisplayMonitors.SingleOrDefault(x => x.MonitorInstanceId.Equals(monitorInstanceId));
            return displayMonitor != null;
        }

        public static PhysicalMonitorInstanceId GetMonitorInstanceId(IDisplayDevice displayDevice, PhysicalMonitorInstanceId selectedMonitorInstanceId, PhysicalMonitorInstanceId persistedMonitorInstanceId)
        {
            if (displayDevice == null)
            {
                return null;
            }
            if (!displayDevice.DisplayMonitors.Any())
            {
                return null;
            }
            // With a single monitor, that monitor is returned whatever the selected and persisted
            // ids are.
            if (displayDevice.DisplayMonitors.Count() == 1)
            {
                return displayDevice.DisplayMonitors.First().MonitorInstanceId;
            }
            if (selectedMonitorInstanceId != null &&
                displayDevice.DisplayMonitors.Any(x => x.MonitorInstanceId.Equals(selectedMonitorInstanceId)))
            {
                return selectedMonitorInstanceId;
            }
            if (persistedMonitorInstanceId != null &&
                displayDevice.DisplayMonitors.Any(x => x.MonitorInstanceId.Equals(persistedMonitorInstanceId)))
            {
                return persistedMonitorInstanceId;
            }
            // Example: with two monitors, a selected id that is absent and a persisted id that
            // matches the second monitor, the previous check returns the second; had neither
            // matched, the first would be returned here.
            return displayDevice.DisplayMonitors.First().MonitorInstanceId;
        }

        public static void OpenDisplaySettings()
        {
            try
            {
                // Process.Start may return null, hence the null-conditional; Dispose releases the
                // process handle without waiting for the control panel to close.
                Process.Start("control.exe", "desk.cpl,Settings,@Settings")?.Dispose();
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the caller gets no sign that the page
                // didn't open.
                typeof(MonitorMappingHelper).LogError("StandardMonitorMapping: Could not open Window's control panel display settings screen resolution page.", ex);
            }
        }
    }
}
