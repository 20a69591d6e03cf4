namespace Tobii.EyeX.Configuration.Tests.DisplayHandling
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.DisplayHandling;
    using Tobii.EyeX.Config;
    using Tobii.EyeX.Configuration.TetConfig;
    using Tobii.StreamEngine.Net;
    using Xunit;

    /// <summary>
    ///     What the display setup asks of the virtual screen: whether a monitor runs at a
    ///     recommended resolution (else the user is warned), and which display is next or previous.
    /// </summary>
    public class VirtualScreenTests
    {
        [Theory]
        [InlineData("same-as-native", true)]
        [InlineData("rotated", true)]
        [InlineData("stretched", false)]
        [InlineData("no-native-resolution", true)]
        [InlineData("unknown-monitor", true)]
        public void A_monitor_has_the_recommended_aspect_ratio_when_its_bounds_have_the_native_ratio(string monitorId, bool expected)
        {
            var tetConfig = new TestTetConfig();
            tetConfig.AddDisplay(new TestMonitor("same-as-native", new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)));
            tetConfig.AddDisplay(new TestMonitor("rotated", new PixelRect(1920, 0, 1080, 1920), new PixelSize(1920, 1080)));
            tetConfig.AddDisplay(new TestMonitor("stretched", new PixelRect(3000, 0, 1280, 1024), new PixelSize(1920, 1080)));
            tetConfig.AddDisplay(new TestMonitor("no-native-resolution", new PixelRect(4280, 0, 1280, 1024), null));

            using (var virtualScreen = new VirtualScreen(tetConfig))
            {
                virtualScreen.Init();

                Assert.Equal(expected, virtualScreen.MonitorHasRecommendedAspectRatio(monitorId));
            }
        }

        [Theory]
        [InlineData("middle", "right", "left")]
        [InlineData("left", "middle", null)]
        [InlineData("right", null, "middle")]
        public void The_next_and_previous_display_are_the_nearest_ones_to_the_right_and_left(string monitorId, string expectedNext, string expectedPrevious)
        {
            var tetConfig = new TestTetConfig();
            tetConfig.AddDisplay(new TestMonitor("middle", new PixelRect(1920, 0, 1920, 1080), new PixelSize(1920, 1080)));
            tetConfig.AddDisplay(new TestMonitor("right", new PixelRect(3840, 0, 1920, 1080), new PixelSize(1920, 1080)));
            tetConfig.AddDisplay(new TestMonitor("left", new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)));

            using (var virtualScreen = new VirtualScreen(tetConfig))
            {
                virtualScreen.Init();

                Assert.Equal(expectedNext, virtualScreen.GetNextDisplayDevice(monitorId)?.DisplayMonitors.Single().MonitorInstanceId);
                Assert.Equal(expectedPrevious, virtualScreen.GetPreviousDisplayDevice(monitorId)?.DisplayMonitors.Single().MonitorInstanceId);
            }
        }

        [Fact]
        public void A_monitor_that_cannot_be_queried_is_left_out_but_keeps_its_number()
        {
            var tetConfig = new TestTetConfig();
            tetConfig.AddDisplay(
                new TestMonitor("first", new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)),
                new TestMonitor(null, new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)),
                new TestMonitor("third", new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)));

            using (var virtualScreen = new VirtualScreen(tetConfig))
            {
                virtualScreen.Init();

                var display = virtualScreen.AllSystemDisplayDevices.Single();
                Assert.Equal(new[] { "first", "third" }, display.DisplayMonitors.Select(m => m.MonitorInstanceId));
                Assert.Equal("1 | 3", display.PresentationName);
            }
        }

        /// <summary>A monitor as the system reports it; a null id makes its look-up fail.</summary>
        private sealed class TestMonitor
        {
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
        ///     The system's display configuration: display devices in order, each showing its
        ///     monitors. Failing queries throw <see cref="ConfigurationException"/> as the native
        ///     wrapper does.
        /// </summary>
        private sealed class TestTetConfig : ITetConfigNativeMethods
        {
            private readonly List<TestMonitor[]> _displays = new List<TestMonitor[]>();

            public void AddDisplay(params TestMonitor[] monitors)
            {
                _displays.Add(monitors);
            }

            public string GetDisplayDeviceName(int index)
            {
                return index < _displays.Count ? "DISPLAY" + index : null;
            }

            public string GetMonitorDeviceName(string displayDeviceName, int index)
            {
                var monitors = _displays[int.Parse(displayDeviceName.Substring("DISPLAY".Length))];
                return index < monitors.Length ? displayDeviceName + "/MONITOR" + index : null;
            }

            public string GetMonitorByDeviceName(string monitorDeviceName)
            {
                return Monitor(monitorDeviceName).InstanceId ?? throw new ConfigurationException("No monitor instance for " + monitorDeviceName);
            }

            public PixelRect GetDisplayDeviceBounds(string monitorInstanceId)
            {
                return MonitorById(monitorInstanceId).Bounds;
            }

            public PixelSize GetNativeResolution(string monitorInstanceId)
            {
                return MonitorById(monitorInstanceId).NativeResolution ?? throw new ConfigurationException("No native resolution for " + monitorInstanceId);
            }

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
}
