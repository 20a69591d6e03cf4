/*
 * Models the system's display configuration in memory for display-handling tests. Displays and
 * their monitors are enumerated by index through generated device names, resolved to monitor
 * instance ids, and then queried for bounds and native resolution. Names follow DISPLAY{i} and
 * DISPLAY{i}/MONITOR{j}, which the private look-ups parse back into list positions. Queries the
 * tests do not vary return fixed answers, and the three mapping setters throw, so these tests
 * never write a mapping.
 */
namespace Tobii.EyeX.Configuration.Tests.DisplayHandling
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.DisplayHandling;
    using Tobii.EyeX.Configuration.TetConfig;
    using Tobii.EyeX.Config;
    using Tobii.StreamEngine.Net;

    /// <summary>A monitor as the system reports it; a null id makes its look-up fail.</summary>
    internal sealed class TestMonitor
    {
        /// <summary>
        /// A null nativeResolution makes the native-resolution query throw for this monitor.
        /// </summary>
        public TestMonitor(string instanceId, PixelRect bounds, PixelSize? nativeResolution)
        {
            InstanceId = instanceId;
            Bounds = bounds;
            NativeResolution = nativeResolution;
        }

        public string InstanceId { get; }

        public PixelRect Bounds { get; }

        public PixelSize? NativeResolution { get; }
    }

    /// <summary>
    /// The system's display configuration: display devices in order, each showing its
    /// monitors. Failing queries throw <see cref="ConfigurationException"/> as the native
    /// wrapper does.
    /// </summary>
    internal sealed class TestTetConfig : ITetConfigNativeMethods
    {
        /// <summary>
        /// Monitors per display, in the order added; a display's position here is its number in the
        /// generated names.
        /// </summary>
        private readonly List<TestMonitor[]> _displays = new List<TestMonitor[]>();

        public void AddDisplay(params TestMonitor[] monitors)
        {
            _displays.Add(monitors);
        }

        /// <summary>
        /// Returns null past the last display, which marks the end of enumeration; displays are
        /// numbered from 0.
        /// </summary>
        public string GetDisplayDeviceName(int index)
        {
            return index < _displays.Count ? "DISPLAY" + index : null;
        }

        /// <summary>
        /// Uses the same scheme one level down, returning null past the display's last monitor. The
        /// display name must be one this class made, or parsing its number fails.
        /// </summary>
        public string GetMonitorDeviceName(string displayDeviceName, int index)
        {
            var monitors = _displays[int.Parse(displayDeviceName.Substring("DISPLAY".Length))];
            return index < monitors.Length ? displayDeviceName + "/MONITOR" + index : null;
        }

        /// <summary>
        /// Throws ConfigurationException when the monitor was added with a null id.
        /// </summary>
        public string GetMonitorByDeviceName(string monitorDeviceName)
        {
            return Monitor(monitorDeviceName).InstanceId ?? throw new ConfigurationException("No monitor instance for " + monitorDeviceName);
        }

        /// <summary>
        /// MonitorById uses Single, so an id that no monitor has, or that two monitors share,
        /// throws InvalidOperationException rather than ConfigurationException.
        /// </summary>
        public PixelRect GetDisplayDeviceBounds(string monitorInstanceId)
        {
            return MonitorById(monitorInstanceId).Bounds;
        }

        /// <summary>
        /// Throws ConfigurationException when the monitor has no native resolution.
        /// </summary>
        public PixelSize GetNativeResolution(string monitorInstanceId)
        {
            return MonitorById(monitorInstanceId).NativeResolution ?? throw new ConfigurationException("No native resolution for " + monitorInstanceId);
        }

        /// <summary>
        /// Fixed answers: no monitor is removable, none has a size hint, none contains the tracker,
        /// and IsHawkMonitorConnected is false.
        /// </summary>
        public bool MonitorIsRemovable(string monitorInstanceId)
        {
            return false;
        }

        public Tobii.EyeX.Common.Mathematics.Size? TryGetMonitorSizeHint(string monitorInstanceId)
        {
            return null;
        }

        public string GetMonitorThatContainsTracker(EyeTrackerUrl eyeTrackerUri)
        {
            return null;
        }

        public bool IsHawkMonitorConnected()
        {
            return false;
        }

        /// <summary>
        /// The mapping setters throw NotSupportedException, so a test that reaches them fails.
        /// </summary>
        public void SetStandardMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio, double leftLineRelativePosition, double rightLineRelativePosition, DisplayArea displayArea)
        {
            throw new NotSupportedException();
        }

        public void SetStaticMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio, DisplayArea displayArea)
        {
            throw new NotSupportedException();
        }

        public void SetAdvancedMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, MonitorOrientation orientation, AdvancedMappingParameters parameters, DisplayArea displayArea)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Splits a generated monitor name at the slash and strips the DISPLAY and MONITOR prefixes
        /// to index the lists.
        /// </summary>
        private TestMonitor Monitor(string monitorDeviceName)
        {
            var parts = monitorDeviceName.Split('/');
            return _displays[int.Parse(parts[0].Substring("DISPLAY".Length))][int.Parse(parts[1].Substring("MONITOR".Length))];
        }

        private TestMonitor MonitorById(string monitorInstanceId)
        {
            return _displays.SelectMany(d => d).Single(m => m.InstanceId == monitorInstanceId);
        }
    }
}
