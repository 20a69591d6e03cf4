/*
 * Checks how the calibration area is picked from a monitor's pixel bounds and physical size: a
 * small monitor keeps its whole bounds, and a large one gets a fixed-size area centred within
 * them.
 */
namespace Tobii.EyeX.Configuration.Tests.Calibration
{
    using Tobii.EyeX.Common.Mathematics;
    using Tobii.EyeX.Configuration.Calibration;
    using Xunit;

    public class CalibrationAreaCalculatorTests
    {
        [Fact]
        public void A_monitor_up_to_about_27_inches_is_calibrated_whole()
        {
            var screen = new Rectangle(0, 0, 1920, 1080);

            var area = CalibrationAreaCalculator.GetCalibrationAreaInPixelsFromMonitorSize(screen, new Size(598, 336));

            Assert.Equal(screen, area);
        }

        [Fact]
        public void A_larger_monitor_gets_a_centred_area_of_the_maximum_size()
        {
            var screen = new Rectangle(100, 0, 2560, 1440);

            var area = CalibrationAreaCalculator.GetCalibrationAreaInPixelsFromMonitorSize(screen, new Size(800, 450));

            // The asserted size is 1920 of 2560 pixels over 800 units and 1088 of 1440 over 450,
            // so 600 by 340 units. The spare 640 and 352 pixels are split evenly, giving X = 100 +
            // 320 and Y = 176.
            Assert.Equal(1920, area.Width, 6);
            Assert.Equal(1088, area.Height, 6);
            Assert.Equal(100 + 320, area.X, 6);
            Assert.Equal(176, area.Y, 6);
        }
    }
}
