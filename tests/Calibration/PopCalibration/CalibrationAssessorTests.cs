/*
 * Runs the calibration assessor against a hand-set clock and records the clock offset of each
 * restart it asks for. Each case begins with evaluation started and one gaze sample at offset 0.
 * It then steps the clock by 100 ms, calling the focus-change, dot-calibrated and gaze methods in
 * the order a run would.
 */
namespace Tobii.EyeX.Configuration.Tests.Calibration.PopCalibration
{
    using System.Collections.Generic;

    using Tobii.EyeX.Common.Timing;
    using Tobii.EyeX.Configuration.Calibration.PopCalibration;
    using Xunit;

    public class CalibrationAssessorTests
    {
        // A monotonic clock is far from zero, so the -1 start markers read as a long absence.
        private const long Start = 1000000;

        private readonly Clock _clock = new Clock { Now = Start };

        /// <summary>
        /// Restart times are stored as offsets from Start, so rows can name them directly.
        /// </summary>
        private readonly List<long> _restarts = new List<long>();

        private readonly CalibrationAssessor _assessor;

        public CalibrationAssessorTests()
        {
            _assessor = new CalibrationAssessor(_clock);
            _assessor.RestartCalibration += (sender, args) => _restarts.Add(_clock.Now - Start);
            // This sample at offset 0 is what the 4000 ms and 10000 ms limits count from, until a
            // focus change or a dot moves that point.
            _assessor.StartEvaluation();
            _assessor.ReceivedValidGazeData();
        }

        /// <summary>
        /// A focus or dot time of 0 never fires, since the loop begins at 100. With neither, 4000
        /// ms of gaze is still within the limit and the sample at 4100 restarts. A focus change or
        /// dot at 1000 leaves only 3100 ms at that point.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 4000, false)]
        [InlineData(0, 0, 4100, true)]
        [InlineData(1000, 0, 4100, false)]
        [InlineData(0, 1000, 4100, false)]
        public void Gaze_restarts_the_run_when_both_the_last_focus_change_and_the_last_dot_are_over_4000_ms_old(long focusAt, long dotAt, long until, bool expected)
        {
            for (long t = 100; t <= until; t += 100)
            {
                _clock.Now = Start + t;
                if (t == focusAt)
                {
                    _assessor.ChangedFocus();
                }

                if (t == dotAt)
                {
                    _assessor.SuccessfullyCalibratedADot();
                }

                _assessor.ReceivedValidGazeData();
            }

            Assert.Equal(expected, _restarts.Count > 0);
        }

        [Theory]
        [InlineData(-1, 10100)]
        [InlineData(5000, 15100)]
        public void Without_a_calibrated_dot_for_over_10000_ms_the_run_restarts_however_often_focus_moves(long dotAt, long expectedRestart)
        {
            // The loop stops at the first restart, so the list holds exactly one time. Focus moves
            // every 1000 ms, yet with no dot the restart comes at 10100, and a dot at 5000 pushes
            // it to 15100.
            for (long t = 100; _restarts.Count == 0 && t <= 20000; t += 100)
            {
                _clock.Now = Start + t;
                if (t % 1000 == 0)
                {
                    _assessor.ChangedFocus();
                }

                if (t == dotAt)
                {
                    _assessor.SuccessfullyCalibratedADot();
                }

                _assessor.ReceivedValidGazeData();
            }

            Assert.Equal(new[] { expectedRestart }, _restarts);
        }

        [Theory]
        [InlineData(500, true)]
        [InlineData(501, false)]
        public void A_gaze_gap_over_500_ms_counts_as_the_user_away_and_starts_the_times_afresh(long gap, bool expected)
        {
            for (long t = 100; t <= 3900; t += 100)
            {
                _clock.Now = Start + t;
                _assessor.ReceivedValidGazeData();
            }

            // After gaze up to 3900, a gap of 500 keeps the run going, so the sample at 4500 is
            // past 4000 ms. A gap of 501 counts as absence, so the times restart and 4501 is well
            // within the limits.
            _clock.Now = Start + 3900 + gap;
            _assessor.ReceivedValidGazeData();
            _clock.Now += 100;
            _assessor.ReceivedValidGazeData();

            Assert.Equal(expected, _restarts.Count > 0);
        }

        [Fact]
        public void Each_restart_is_counted_as_a_bad_try_before_it_is_announced()
        {
            var countsSeen = new List<int>();
            // Added after the constructor's handler, this reads the bad-try count at the moment
            // each restart is raised.
            _assessor.RestartCalibration += (sender, args) => countsSeen.Add(_assessor.NumberOfBadTries);

            for (long t = 100; t <= 4200; t += 100)
            {
                _clock.Now = Start + t;
                _assessor.ReceivedValidGazeData();
            }

            // No sample up to 4000 restarts, so the two restarts come from the samples at 4100 and
            // 4200. The count has already risen for each one.
            Assert.Equal(new[] { 1, 2 }, countsSeen);
        }

        /// <summary>
        /// Clock whose time the test sets directly; GetTimestampMs returns it unchanged.
        /// </summary>
        private class Clock : ITimestamper
        {
            public long Now { get; set; }

            public long GetTimestampMs()
            {
                return Now;
            }
        }
    }
}
