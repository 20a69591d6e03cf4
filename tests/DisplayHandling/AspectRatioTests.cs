namespace Tobii.EyeX.Configuration.Tests.DisplayHandling
{
    using Tobii.EyeX.Configuration.Common.DisplayHandling;
    using Xunit;

    /// <summary>
    /// The aspect-ratio rules the display setup's size estimate rests on: a saved monitor size
    /// without an orientation is dropped, and a size hint is kept only when it has the screen's
    /// ratio within 0.1. (The native-ratio rule is tested through VirtualScreen.)
    /// </summary>
    public class AspectRatioTests
    {
        [Theory]
        [InlineData(530, 300, MonitorOrientation.Landscape)]
        [InlineData(300, 530, MonitorOrientation.Portrait)]
        [InlineData(400, 400, MonitorOrientation.Undetermined)]
        public void A_size_has_the_orientation_of_its_longer_side(double width, double height, MonitorOrientation expected)
        {
            Assert.Equal(expected, new AspectRatio(width, height).Orientation);
        }

        [Theory]
        [InlineData(530, 300, true)]
        [InlineData(400, 300, false)]
        [InlineData(300, 530, false)]
        public void A_size_hint_matches_a_full_hd_screen_only_with_its_ratio_the_same_way_round(double hintWidth, double hintHeight, bool expected)
        {
            var screen = new AspectRatio(new PixelRect(0, 0, 1920, 1080));

            Assert.Equal(expected, new AspectRatio(hintWidth, hintHeight).IsSameAspectRatio(screen, 0.1));
        }
    }
}
