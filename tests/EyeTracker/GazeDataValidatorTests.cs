/*
 * Runs the gaze-data validator against a timer that the test ticks by hand. Each step feeds one
 * second's worth of samples and raises one tick, and the loop stops at the first ValidationDone.
 * The tick count then says which second decided the result.
 */
namespace Tobii.EyeX.Configuration.Tests.EyeTracker
{
    using System;
    using Tobii.EyeX.Configuration.Common.Timers;
    using Tobii.EyeX.Configuration.HardwareTest;
    using Tobii.StreamEngine;
    using Xunit;

    public class GazeDataValidatorTests
    {
        [Theory]
        // 3 samples with both eyes needed within 2 s, 4 s timeout; samples per second; the tick that decides.
        [InlineData(new[] { 3, 0, 0, 0 }, true, true, 2)]
        [InlineData(new[] { 0, 0, 2, 2 }, true, true, 4)]
        [InlineData(new[] { 2, 0, 1, 0 }, true, false, 4)]
        [InlineData(new[] { 5, 5, 5, 5 }, false, false, 4)]
        public void It_passes_when_enough_samples_with_both_eyes_come_within_the_sample_time_and_fails_at_the_timeout(
            int[] samplesPerSecond, bool bothEyes, bool expectedPassed, int expectedDecidingTick)
        {
            var timer = new ManualTimer();
            var validator = new GazeDataValidator(new TestTimerFactory(timer));
            ValidationResultEventArgs result = null;
            int ticks = 0;
            validator.ValidationDone += (sender, e) => result = e;
            var sample = Samples.BothEyes(0.5f, 0.5f, 650);
            if (!bothEyes)
            {
                // Swapping in an unseen right eye makes every sample one-eyed. In the last row the
                // 20 samples never count, and only the timeout at tick 4 ends the run.
                sample.right = Samples.Eye(0.5f, 0.5f, 650, false);
            }

            // First row: 3 samples in second one pass at tick 2, once the two-second sample time
            // has run. Third row: 2, 0, 1, 0 also adds up to 3, but no two-second span holds
            // three, so it fails at the 4-second timeout.
            validator.StartValidation(3, 2, 4);
            foreach (var count in samplesPerSecond)
            {
                for (int i = 0; i < count; i++)
                {
                    validator.HandleGazeData(sample);
                }

                ticks++;
                timer.RaiseTick();
                if (result != null)
                {
                    break;
                }
            }

            // Checked first, so a run that never decided within the four ticks fails here rather
            // than on a null result.
            Assert.NotNull(result);
            Assert.Equal(expectedPassed, result.Passed);
            Assert.Equal(expectedDecidingTick, ticks);
        }
    }
}
