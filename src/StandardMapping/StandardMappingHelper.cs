/*
 * Static helpers for building mappings and choosing monitors. Both mapping builders read the
 * monitor's pixel bounds through the native methods and return null if that read throws
 * TobiiConfigurationException. Otherwise they combine the bounds' width, height and aspect ratio
 * with a display area, and the standard builder also carries the two moving-line positions. The
 * monitor helpers match monitors by instance id equality. OpenDisplaySettings launches the Windows
 * display settings page and logs any failure.
 */
using System.Diagnostics;
using System.Linq;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Common.DisplayHandling;
using Tobii.EyeX.Configuration.Extensions;
using Tobii.StreamEngine.Net;
using System;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.StaticMapping;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.TetConfig;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public static class StandardMappingHelper
    {
        public static StaticMonitorMapping GetStaticMapping(ITetConfigNativeMethods nativeMethods,
            PhysicalMonitorInstanceId monitorInstanceId, Uri eyeTrackerUrl, DisplayArea displayArea)
        {
            PixelRect pixelRect;
            try
            {
                pixelRect = nativeMethods.GetDisplayDeviceBounds(monitorInstanceId);
            }
            catch (TobiiConfigurationException)
            {
                return null;
            }
            // The resolution comes from the device bounds, not from the display area, so bounds of
            // 1920 by 1080 give a width of 1920 and a height of 1080.
            return new StaticMonitorMapping(eyeTrackerUrl, monitorInstanceId, displayArea, (uint)pixelRect.Width,
                (uint)pixelRect.Height, new AspectRatio(pixelRect));

        }

        public static StandardMonitorMapping GetStandardMapping(ITetConfigNativeMethods nativeMethods,
            PhysicalMonitorInstanceId monitorInstanceId, CachedEyeTrackerData cachedEyeTrackerData,
            MovingLinesScreenPlaneSetup movingLinesScreenPlaneSetup)
        {
            PixelRect pixelRect;
            try
            {
                pixelRect = nativeMethods.GetDisplayDeviceBounds(monitorInstanceId);
            }
            catch (TobiiConfigurationException)
            {
                return null;
            }
            // The display area and line positions come from the moving-lines setup; only the URL
            // is taken from the cached tracker data.
            return new StandardMonitorMapping(cachedEyeTrackerData.EyeTrackerUrl, monitorInstanceId, movingLinesScreenPlaneSetup.DisplayArea, (uint)pixelRect.Width,
                (uint)pixelRect.Height, new AspectRatio(pixelRect), movingLinesScreenPlaneSetup.LeftLineRelativePosition, movingLinesScreenPlaneSetup.RightLineRelativePosition);
        }

        public static bool DisplayDeviceContainsMonitor(IDisplayDevice displayDevice, PhysicalMonitorInstanceId monitorInstanceId)
        {
            if (displayDevice == null) return false;
            // SingleOrDefault throws InvalidOperationException if two monitors on the device share
            // the id; finding none yields false.
            return displayDevice.DisplayMonitors.SingleOrDefault(x => x.MonitorInstanceId.Equals(monitorInstanceId)) != null;
        }

        /// <summary>
        /// Chooses, in order: the only monitor if there is just one, the selected id if it is on
        /// the device, the persisted id if it is, and otherwise the first monitor. For example,
        /// monitors A and B with selected C and persisted B give B. A null or empty device gives
        /// null.
        /// </summary>
        public static PhysicalMonitorInstanceId GetMonitorInstanceId(IDisplayDevice displayDevice,
            PhysicalMonitorInstanceId selectedMonitorInstanceId, PhysicalMonitorInstanceId persistedMonitorInstanceId)
        {
            if (displayDevice == null) return null;
            if (!displayDevice.DisplayMonitors.Any()) return null;
            if (displayDevice.DisplayMonitors.Count() == 1) return displayDevice.DisplayMonitors.First().MonitorInstanceId;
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
            return displayDevice.DisplayMonitors.First().MonitorInstanceId;
        }

        public static void OpenDisplaySettings()
        {
            try
            {
                // Process.Start can return null when it starts no new process, hence the
                // null-conditional. The returned handle is disposed at once without waiting for
                // the process.
                Process.Start("control.exe", "desk.cpl,Settings,@Settings")?.Dispose();
            }
            catch (Exception ex)
            {
                typeof(StandardMappingHelper).LogError("StandardMonitorMapping: Could not open Window's control panel display settings screen resolution page.", ex);
            }
        }
    }
}
