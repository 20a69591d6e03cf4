/*
 * Feeds x values to the smoothing filter and checks its current x after each sequence, to nine
 * decimal places.
 */
namespace Tobii.EyeX.Configuration.Tests.Calibration.PopCalibration
{
    using Tobii.EyeX.Common.Mathematics;
    using Tobii.EyeX.Configuration.Calibration.PopCalibration;
    using Xunit;

    public class ExponentialSmoothingFilterTests
    {
        /// <summary>
        /// With alpha 0.6, the samples 0.5 then 1.0 give 0.6·1.0 + 0.4·0.5 = 0.8, and a further 1.0
        /// gives 0.6 + 0.32 = 0.92, so alpha weights the new sample. After a raw 0.0, the next 1.0
        /// is kept as is.
        /// </summary>
        [Theory]
        [InlineData(new[] { 1.0 }, 0.3, 1.0)]
        [InlineData(new[] { 0.5, 1.0, 1.0 }, 0.6, 0.92)]
        [InlineData(new[] { 0.5, 0.0, 1.0 }, 0.6, 1.0)]
        public void The_first_sample_and_one_after_a_raw_zero_are_taken_as_is_and_the_others_are_blended_with_the_last_smoothed_value(double[] samples, double alpha, double expected)
        {
            var filter = new ExponentialSmoothingFilter();

            foreach (var sample in samples)
            {
                filter.AddNewGazePoint(0, new Vector2(sample, 0), alpha);
            }

            Assert.Equal(expected, filter.Current.X, 9);
        }
    }
}
