/*
 * Checks the stage machine of a calibration run. It covers the order of stages and the slice of
 * points each shows, and when a focus change counts while a dot calibrates. It also covers how an
 * abort blocks progress until a reset, when a dot may be calibrated, and how long focus must rest
 * before moving. Most cases start in the first stage, reached by one Proceed from Init.
 */
namespace Tobii.EyeX.Configuration.Tests.Calibration.PopCalibration
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Tobii.EyeX.Common.Mathematics;
    using Tobii.EyeX.Configuration.Calibration.PopCalibration;
    using Xunit;

    using State = Tobii.EyeX.Configuration.Calibration.PopCalibration.CalibrationStateManager.CalibrationState;

    public class CalibrationStateManagerTests
    {
        /// <summary>
        /// A non-guest run of 7 points goes through three point stages of 1, 3 and 3 points. A
        /// guest run of 4 stops after the second stage, and Init shows none.
        /// </summary>
        [Theory]
        [InlineData(false, 7, "Init:|FirstCalibrationSinglePoint:0|SecondCalibrationThreePoints:1,2,3|ThirdCalibrationThreePoints:4,5,6")]
        [InlineData(true, 4, "Init:|FirstCalibrationSinglePoint:0|SecondCalibrationThreePoints:1,2,3")]
        public void A_run_walks_its_stages_in_order_and_each_stage_shows_its_slice_of_the_points(bool isGuest, int numberOfPoints, string expected)
        {
            // The points sit at distinct x positions n/10, so each shown point maps back to one
            // index.
            var points = Enumerable.Range(0, numberOfPoints).Select(n => new CalibrationPoint(new Vector2(n / 10.0, 0.5))).ToArray();
            var manager = new CalibrationStateManager(isGuest, points);

            var stages = new List<string> { Describe(manager, points) };
            // Proceeds until the last stage, capped at four steps so that a stage machine which
            // never ends still fails the assertion.
            for (var step = 0; step < 4 && !manager.IsCurrentStateTheLast; step++)
            {
                manager.Proceed();
                stages.Add(Describe(manager, points));
            }

            Assert.Equal(expected, string.Join("|", stages));
        }

        [Fact]
        public void A_completed_run_shows_no_points()
        {
            var manager = InFirstStage();

            // Completing in the first stage empties the point list, even though that stage shows
            // one point.
            manager.SetCalibrationCompleted();

            Assert.Empty(manager.GetCalibrationPoints());
        }

        /// <summary>
        /// Rows give whether dot 1 is still calibrating, the index looked at next (null for the
        /// user leaving), and the expected flag. Looking at another dot or leaving counts as a
        /// change, while the same dot or index -1 does not. Nothing counts once the dot has
        /// stopped.
        /// </summary>
        [Theory]
        [InlineData(true, 1, false)]
        [InlineData(true, 2, true)]
        [InlineData(true, -1, false)]
        [InlineData(true, null, true)]
        [InlineData(false, 2, false)]
        public void Looking_at_another_dot_or_leaving_while_a_dot_calibrates_counts_as_a_focus_change(bool calibrating, int? focusedIndex, bool expected)
        {
            var manager = InFirstStage();
            manager.StartCalibrating(1);
            if (!calibrating)
            {
                manager.StopCalibratingDot();
            }

            // null stands for no gaze at all: the user left.
            if (focusedIndex.HasValue)
            {
                manager.SetFocusedPoint(focusedIndex.Value, 1000);
            }
            else
            {
                manager.UserIsNotPresent();
            }

            Assert.Equal(expected, manager.FocusChangedDuringCalibration);
        }

        /// <summary>
        /// If dot 2 is looked at while dot 1 calibrates, dot 2 stays focused after the stop.
        /// Looking at dot 1 itself leaves -1.
        /// </summary>
        [Theory]
        [InlineData(2, 2)]
        [InlineData(1, -1)]
        public void Stopping_a_dot_keeps_the_newly_looked_at_dot_focused_and_otherwise_clears_the_focus(int lookedAt, int expectedFocus)
        {
            var manager = InFirstStage();
            manager.StartCalibrating(1);
            manager.SetFocusedPoint(lookedAt, 1000);

            manager.StopCalibratingDot();

            Assert.Equal(expectedFocus, manager.FocusedIndex);
        }

        [Fact]
        public void After_an_abort_the_run_does_not_proceed_until_it_is_reset_to_the_start()
        {
            var manager = InFirstStage();

            manager.AbortCalibration();

            // Proceed reports the refusal with false, and the stage stays where the abort
            // happened.
            Assert.False(manager.Proceed());
            Assert.Equal(State.FirstCalibrationSinglePoint, manager.CurrentState);

            // The reset goes back to Init, so the next Proceed reaches the first stage again
            // rather than the second.
            manager.ResetAbortedState();

            Assert.True(manager.IsInInitState);
            Assert.True(manager.Proceed());
            Assert.Equal(State.FirstCalibrationSinglePoint, manager.CurrentState);
        }

        /// <summary>
        /// Rows give the number of Proceed calls from Init, whether the run is completed, and
        /// whether the animation finished. Init, an unfinished animation and a completed run all
        /// block, and two proceeds with a finished animation are ready.
        /// </summary>
        [Theory]
        [InlineData(0, false, true, false)]
        [InlineData(2, false, false, false)]
        [InlineData(2, false, true, true)]
        [InlineData(3, true, true, false)]
        public void Dots_are_calibrated_only_in_a_dot_stage_once_its_animation_has_finished(int proceeds, bool completed, bool animationFinished, bool expected)
        {
            // Built with null points, since only the stages matter here.
            var manager = new CalibrationStateManager(false, null);
            for (var step = 0; step < proceeds; step++)
            {
                manager.Proceed();
            }

            // A new stage's animation starts after the previous one finished.
            manager.TransitionAnimationFinished();
            if (!animationFinished)
            {
                manager.TransitionAnimationInitiated();
            }

            if (completed)
            {
                manager.SetCalibrationCompleted();
            }

            Assert.Equal(expected, manager.IsReadyToCalibrate);
        }

        /// <summary>
        /// With focus set at 1000, it may move at 1151 but not at 1150, so more than 150 ms must
        /// pass.
        /// </summary>
        [Theory]
        [InlineData(1150, false)]
        [InlineData(1151, true)]
        public void Focus_may_move_to_another_dot_only_after_150_ms_on_the_current_one(double now, bool expected)
        {
            var manager = InFirstStage();
            manager.SetFocusedPoint(0, 1000);

            Assert.Equal(expected, manager.WouldItBeSuitableToChange(now));
        }

        /// <summary>
        /// A non-guest manager with no points, moved by one Proceed from Init into the first stage.
        /// </summary>
        private static CalibrationStateManager InFirstStage()
        {
            var manager = new CalibrationStateManager(false, null);
            manager.Proceed();
            return manager;
        }

        private static string Describe(CalibrationStateManager manager, CalibrationPoint[] points)
        {
            // Array.IndexOf gives -1 for a shown point that is not in the array, and that -1 would
            // appear in the description.
            var shown = manager.GetCalibrationPoints().Select(p => Array.IndexOf(points, p));
            return manager.CurrentState + ":" + string.Join(",", shown);
        }
    }
}
