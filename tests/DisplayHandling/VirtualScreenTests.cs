/*
 * Builds a set of simulated monitors through TestTetConfig, lets a VirtualScreen read them in
 * Init, and then checks what it answers. The checks cover whether a monitor's bounds keep its
 * native aspect ratio, which display lies to the right or left, what bounds an unknown id gets,
 * and how a monitor that cannot be queried is dropped from its display. Every test adds its
 * monitors first, calls Init second and only then queries, disposing the screen when the using
 * block ends.
 */
namespace Tobii.EyeX.Configuration.Tests.DisplayHandling
{
    using System.Linq;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;
    using Tobii.EyeX.Configuration.DisplayHandling;
    using Xunit;

    /// <summary>
    /// What the display setup asks of the virtual screen: whether a monitor runs at a
    /// recommended resolution (else the user is warned), and which display is next or previous.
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
            // Worked ratios: "same-as-native" is 1920 x 1080 against a native 1920 x 1080, so 16:9
            // on both sides. "rotated" is 1080 x 1920, the native ratio turned on its side, and it
            // still passes. "stretched" is 1280 x 1024, which is 5:4 against 16:9, and it fails.
            // The monitors sit side by side at X 0, 1920, 3000 and 4280, so none of them overlap.
            var tetConfig = new TestTetConfig();
            tetConfig.AddDisplay(new TestMonitor("same-as-native", new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)));
            tetConfig.AddDisplay(new TestMonitor("rotated", new PixelRect(1920, 0, 1080, 1920), new PixelSize(1920, 1080)));
            tetConfig.AddDisplay(new TestMonitor("stretched", new PixelRect(3000, 0, 1280, 1024), new PixelSize(1920, 1080)));
            // A monitor with no native resolution has nothing to compare against, and it gets
            // true. An id that was never added also gets true, so neither case leads to a warning.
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
            // The monitors are added in the order middle, right, left. The expected neighbours
            // therefore follow their X positions (0, 1920, 3840), not the order of adding.
            var tetConfig = new TestTetConfig();
            tetConfig.AddDisplay(new TestMonitor("middle", new PixelRect(1920, 0, 1920, 1080), new PixelSize(1920, 1080)));
            tetConfig.AddDisplay(new TestMonitor("right", new PixelRect(3840, 0, 1920, 1080), new PixelSize(1920, 1080)));
            tetConfig.AddDisplay(new TestMonitor("left", new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)));

            using (var virtualScreen = new VirtualScreen(tetConfig))
            {
                virtualScreen.Init();

                // The outermost displays have no neighbour on one side. The null-conditional turns
                // that null device into a null id, which is what the null expectations match. Each
                // device here holds exactly one monitor, so Single does not throw.
                Assert.Equal(expectedNext, virtualScreen.GetNextDisplayDevice(monitorId)?.DisplayMonitors.Single().MonitorInstanceId);
                Assert.Equal(expectedPrevious, virtualScreen.GetPreviousDisplayDevice(monitorId)?.DisplayMonitors.Single().MonitorInstanceId);
            }
        }

        [Theory]
        [InlineData("unknown-monitor")]
        [InlineData(null)]
        public void A_monitor_that_is_not_connected_has_empty_bounds(string monitorId)
        {
            var tetConfig = new TestTetConfig();
            tetConfig.AddDisplay(new TestMonitor("connected", new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)));

            using (var virtualScreen = new VirtualScreen(tetConfig))
            {
                virtualScreen.Init();

                // Neither an unknown id nor null throws; both give the all-zero rect.
                Assert.Equal(new PixelRect(0, 0, 0, 0), virtualScreen.GetScreenBounds(monitorId));
            }
        }

        [Fact]
        public void A_monitor_that_cannot_be_queried_is_left_out_but_keeps_its_number()
        {
            var tetConfig = new TestTetConfig();
            // All three monitors go into one AddDisplay call, so they form one display device; the
            // second one has a null id.
            tetConfig.AddDisplay(
                new TestMonitor("first", new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)),
                new TestMonitor(null, new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)),
                new TestMonitor("third", new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)));

            using (var virtualScreen = new VirtualScreen(tetConfig))
            {
                virtualScreen.Init();

                var display = virtualScreen.AllSystemDisplayDevices.Single();
                Assert.Equal(new[] { "first", "third" }, display.DisplayMonitors.Select(m => m.MonitorInstanceId));
                // Monitors are numbered by their place in the device. Dropping the second leaves a
                // gap, "1 | 3", rather than renumbering to "1 | 2".
                Assert.Equal("1 | 3", display.PresentationName);
            }
        }
    }
}
