/*
 * Tracks progress through a staged gaze calibration: Init, one center point, three points, three
 * more for non-guest users, then Completed. Callers move between stages with Proceed, start and
 * end each dot with StartCalibrating and StopCalibratingDot, and report gaze focus through
 * SetFocusedPoint or UserIsNotPresent, which flag a focus change only while a dot is being
 * calibrated. An abort flag blocks Proceed until StartCalibrating or ResetAbortedState clears it.
 * A separate animation flag gates IsReadyToCalibrate. GetPointsForState maps each stage to fixed
 * slots of the point array.
 */
namespace Tobii.EyeX.Configuration.Calibration.PopCalibration
{
    using System;
    using System.Linq;

    using Tobii.Common.Logging;
    using Tobii.EyeX.Common.Mathematics;

    public class CalibrationStateManager
    {
        private readonly bool _isGuestCalibration;

        private CalibrationState _currentState;
        /// <summary>
        /// Time of the last focus report, measured against in WouldItBeSuitableToChange.
        /// </summary>
        private double _lastTimestampFocus;

        /// <summary>
        /// -1 means no point is focused; UserIsNotPresent and StopCalibratingDot can reset it to
        /// that.
        /// </summary>
        private int _focusedIndex;
        private bool _targetAnimationFinished;

        private bool _aborted;

        /// <summary>
        /// Stages read fixed slots 0, 1 to 3 and 4 to 6, so a supplied array needs seven entries
        /// for every stage to be readable.
        /// </summary>
        private CalibrationPoint[] _calibrationPoints;

        // index of the point being calibrated
        private int _calibrationPointIndex;

        public CalibrationStateManager(bool isGuestCalibration, CalibrationPoint[] calibrationPoints)
        {
            _isGuestCalibration = isGuestCalibration;
            _currentState = CalibrationState.Init;
            _lastTimestampFocus = 0.0;

            // A null argument falls back to seven default points with coordinates between 0.1 and
            // 0.9, with slot 0 at the center (0.5, 0.5).
            _calibrationPoints = calibrationPoints ??
                                 new[]
                                 {
                                     new CalibrationPoint(new Vector2(0.5, 0.5)),
                                     new CalibrationPoint(new Vector2(0.1, 0.9)),
                                     new CalibrationPoint(new Vector2(0.5, 0.1)),
                                     new CalibrationPoint(new Vector2(0.9, 0.9)),
                                     new CalibrationPoint(new Vector2(0.1, 0.1)),
                                     new CalibrationPoint(new Vector2(0.5, 0.9)),
                                     new CalibrationPoint(new Vector2(0.9, 0.1))
                                 };

            // StopCalibratingDot sets the starting values of the calibrating flags and the point
            // index, so a new manager begins with no dot in progress.
            this.StopCalibratingDot();
        }

        public enum CalibrationState
        {
            /// <summary>
            ///     Step 0 of the process, waits for user. Also serves as an initial state.
            /// </summary>
            Init,

            /// <summary>
            ///     Step 1 of the process, asks user to focus on a single point at middle of the screen
            /// </summary>
            FirstCalibrationSinglePoint,

            /// <summary>
            ///     Step 2 of the process, asks user to focus on 3 points
            /// </summary>
            SecondCalibrationThreePoints,

            /// <summary>
            ///     Step 3 of the process, asks user to focus on 3 more points
            /// </summary>
            ThirdCalibrationThreePoints,

            /// <summary>
            ///     End state, displays results
            /// </summary>
            Completed
        }

        public CalibrationState CurrentState
        {
            get
            {
                return _currentState;
            }
        }

        public int CalibrationPointIndex
        {
            get
            {
                return _calibrationPointIndex;
            }
        }

        /// <summary>
        /// True from StartCalibrating until the next StopCalibratingDot, which AbortCalibration and
        /// SetCalibrationCompleted also call.
        /// </summary>
        public bool IsCalibrating { get; private set; }

        // this is purely driven by the calibrating state to detect if focus changed and calibration should stop
        public bool FocusChangedDuringCalibration { get; private set; }

        public bool IsInSinglePointCalibration
        {
            get
            {
                return _currentState == CalibrationState.FirstCalibrationSinglePoint;
            }
        }

        public bool IsInInitState
        {
            get
            {
                return _currentState == CalibrationState.Init;
            }
        }

        public bool IsReadyToCalibrate
        {
            get
            {
                // see if in calibrating/completed state, if not then see if transition animation is finished.
                return _currentState != CalibrationState.Init &&
                       _currentState != CalibrationState.Completed &&
                       _targetAnimationFinished;
            }
        }

        /// <summary>
        /// Guest calibrations end after the second stage, so their last stage is Second; for others
        /// it is Third.
        /// </summary>
        public bool IsCurrentStateTheLast
        {
            get
            {
                return _currentState == CalibrationState.ThirdCalibrationThreePoints ||
                       (_isGuestCalibration && _currentState == CalibrationState.SecondCalibrationThreePoints);
            }
        }

        public bool IsCompleted
        {
            get
            {
                return _currentState == CalibrationState.Completed;
            }
        }

        public int FocusedIndex
        {
            get
            {
                return _focusedIndex;
            }
        }

        public bool Aborted
        {
            get
            {
                return _aborted;
            }
        }

        /// <summary>
        /// Compares with this instance's GetHashCode, which the class does not override, so the
        /// object's identity-based hash is used.
        /// </summary>
        public bool VerifyHashCode(int hash)
        {
            // self - same instance of current state manager
            return this.GetHashCode() == hash;
        }

        public CalibrationPoint[] GetCalibrationPoints()
        {
            return GetPointsForState(_currentState);
        }

        /// <summary>
        /// Leaves out the center point: slots 1 to 3 for guests, slots 1 to 6 otherwise, in stage
        /// order.
        /// </summary>
        public CalibrationPoint[] GetAllCalibrationPoints()
        {
            if (_isGuestCalibration)
            {
                return GetPointsForState(CalibrationState.SecondCalibrationThreePoints);
            }

            return GetPointsForState(CalibrationState.SecondCalibrationThreePoints)
                                    .Concat(GetPointsForState(CalibrationState.ThirdCalibrationThreePoints))
                                    .ToArray();
        }

        public bool Proceed()
        {
            // prevent proceed after aborting calibration during animation
            if (_aborted)
            {
                return false;
            }

            // Proceed never reaches Completed; from the third stage it wraps to Init, so
            // completion is set only through SetCalibrationCompleted.
            _currentState = GetNextState(_currentState);
            return true;
        }

        // called whenever Gaze focus is calculated
        public void SetFocusedPoint(int index, double timestamp)
        {
            // The index and time are stored even when no dot is being calibrated.
            _focusedIndex = index;
            _lastTimestampFocus = timestamp;

            // recognize change in Gaze focus while calibrating to display the right message, either to restart dot or to stop early
            if (this.IsCalibrating && !this.FocusChangedDuringCalibration && _focusedIndex != _calibrationPointIndex && _focusedIndex > -1)
            {
                this.LogInfo("Focused changed during calibration!");

                // Set at most once per dot: calibrating index 2, a focus of 3 sets it, while a
                // focus of -1 or a later focus of 5 changes nothing.
                this.FocusChangedDuringCalibration = true;
            }
        }

        // when no gaze data is available
        public void UserIsNotPresent()
        {
            _focusedIndex = -1;
            // A zero timestamp makes WouldItBeSuitableToChange true for any time above 150.
            _lastTimestampFocus = 0;

            // if the user presence was lost, during calibration only, trigger focused changed
            if (this.IsCalibrating && !this.FocusChangedDuringCalibration)
            {
                this.LogInfo("User is no longer present");

                this.FocusChangedDuringCalibration = true;
            }
        }

        public void StartCalibrating(int index)
        {
            this.LogInfo("Starting calibration of index " + index);

            // reset state so we can take new calibration state 
            this.FocusChangedDuringCalibration = false;
            this.IsCalibrating = true;
            // Clearing the abort here lets Proceed work again once a new dot starts.
            _aborted = false;

            _calibrationPointIndex = index;
        }

        public void StopCalibratingDot()
        {
            this.LogInfo("Stopping calibration of index " + _calibrationPointIndex);

            // When focus moved during the dot, the focused index is kept so callers can still read
            // where the gaze went; otherwise it is cleared.
            if (!this.FocusChangedDuringCalibration)
            {
                _focusedIndex = -1;
            }

            this.IsCalibrating = false;
            this.FocusChangedDuringCalibration = false;

            // The index is parked at a negative value that matches no slot of the point array.
            _calibrationPointIndex = -3;
        }

        public void AbortCalibration()
        {
            // Set before stopping the dot, so Proceed is refused until StartCalibrating or
            // ResetAbortedState clears it.
            _aborted = true;

            this.StopCalibratingDot();
        }

        public void ResetAbortedState()
        {
            _aborted = false;
            // Also returns to Init, so the next Proceed starts again with the single center point.
            _currentState = CalibrationState.Init;
        }

        public void SetCalibrationCompleted()
        {
            // This is the only way into Completed; it also ends any dot in progress, after which
            // IsReadyToCalibrate is false.
            _currentState = CalibrationState.Completed;

            this.StopCalibratingDot();
        }

        public void TransitionAnimationFinished()
        {
            // The flag starts false, so IsReadyToCalibrate stays false until this is called after
            // a stage change.
            _targetAnimationFinished = true;
        }

        public void TransitionAnimationInitiated()
        {
            _targetAnimationFinished = false;
        }

        public bool WouldItBeSuitableToChange(double now)
        {
            var windowOfTime = 150;

            // Example: last focus at 1000, now 1100 gives false and now 1151 gives true; exactly
            // 150 apart is still false.
            return (now - _lastTimestampFocus) > windowOfTime;
        }

        private static CalibrationState GetNextState(CalibrationState currentState)
        {
            // Init goes to First, First to Second, Second to Third, and Third or Completed back to
            // Init; any other value throws.
            switch (currentState)
            {
                case CalibrationState.Init:
                    return CalibrationState.FirstCalibrationSinglePoint;
                case CalibrationState.FirstCalibrationSinglePoint:
                    return CalibrationState.SecondCalibrationThreePoints;
                case CalibrationState.SecondCalibrationThreePoints:
                    return CalibrationState.ThirdCalibrationThreePoints;
                case CalibrationState.ThirdCalibrationThreePoints:
                case CalibrationState.Completed:
                    return CalibrationState.Init;
                default:
                    throw new ArgumentOutOfRangeException("currentState");
            }
        }

        /// <summary>
        /// Builds a new array on each call, but it holds the same CalibrationPoint objects, so
        /// setting Calibrated or FailedAttempts on them changes the manager's points.
        /// </summary>
        private CalibrationPoint[] GetPointsForState(CalibrationState state)
        {
            switch (state)
            {
                case CalibrationState.Init:
                    return new CalibrationPoint[] { };
                case CalibrationState.FirstCalibrationSinglePoint:
                    return Enumerable.Range(0, 1).Select(n => _calibrationPoints[n]).ToArray();
                case CalibrationState.SecondCalibrationThreePoints:
                    return Enumerable.Range(1, 3).Select(n => _calibrationPoints[n]).ToArray();
                case CalibrationState.ThirdCalibrationThreePoints:
                    return Enumerable.Range(4, 3).Select(n => _calibrationPoints[n]).ToArray();
                case CalibrationState.Completed:
                    return new CalibrationPoint[] { };
                default:
                    throw new ArgumentOutOfRangeException("state");
            }
        }
    }
}
