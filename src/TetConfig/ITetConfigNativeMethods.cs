/*
 * Native configuration calls that query displays and monitors and store tracker-to-monitor
 * mappings. Most queries take a monitor instance id as their key.
 */
namespace Tobii.EyeX.Configuration.TetConfig
{
    using System;
    using Common.DisplayHandling;
    using Common.EyeTrackerConnection;
    using DisplayHandling;
    using Tobii.EyeX.Config;
    using Tobii.StreamEngine.Net;

    public interface ITetConfigNativeMethods
    {
        PixelRect GetDisplayDeviceBounds(string monitorInstanceId);
        /// <summary>
        /// These form a chain of lookups: a display device name by index, then that device's
        /// monitor device names by index, then a monitor id from a monitor device name.
        /// </summary>
        string GetDisplayDeviceName(int index);
        string GetMonitorDeviceName(string displayDeviceName, int index);
        string GetMonitorByDeviceName(string monitorDeviceName);
        bool MonitorIsRemovable(string monitorInstanceId);
        /// <summary>
        /// Nullable, because a monitor may give no size hint.
        /// </summary>
        EyeX.Common.Mathematics.Size? TryGetMonitorSizeHint(string monitorInstanceId);
        PixelSize GetNativeResolution(string monitorInstanceId);
        string GetMonitorThatContainsTracker(EyeTrackerUrl eyeTrackerUri);
        bool IsHawkMonitorConnected();

        // The display mappings of the other versions: they store how the tracker is mapped to the monitor.
        void SetStandardMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio, double leftLineRelativePosition, double rightLineRelativePosition, DisplayArea displayArea);
        /// <summary>
        /// Takes the same values as SetStandardMapping, but without the two line positions.
        /// </summary>
        void SetStaticMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio, DisplayArea displayArea);
        /// <summary>
        /// Takes an orientation and a parameter object in place of resolution, aspect ratio and
        /// line positions.
        /// </summary>
        void SetAdvancedMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, MonitorOrientation orientation, AdvancedMappingParameters parameters, DisplayArea displayArea);
    }
}
