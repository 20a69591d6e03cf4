namespace Tobii.EyeX.Configuration.Calibration.PopCalibration
{
    using System;

    using Tobii.Common.Logging;
    using Tobii.EyeX.Common.Timing;

    /// <summary>
    /// Watches gaze timing during calibration and raises RestartCalibration when the user stops
    /// making progress. All times are milliseconds from the injected timestamper.
    /// </summary>
    public class CalibrationAssessor
    {
        // time without user progress until calibration is restarted
        private const int TimeWithGazeUntilRestart = 10000;

        // max time since the last focus change and the last calibrated dot before calibration is restarted
        private const int TimeThreshold = 4000;

        // gap between gaze data in millis after which the user is assumed to have been away
        private const int TimeSinceUserAwayThreshold = 500;

        private readonly ITimestamper _timeStamper;

        // timestamp of when the calibration target was changed
        private double _userChangedCalibrationTarget;

        // timestamp of the last calibrated dot
        private double _lastCalibratedDot;

        // timestamp of the the last time gaze data was received
        private double _lastReceivedGazeDataTimestamp;

        // timestamp of the last time user made progress
        private double _lastTimeUserMadeProgress;

        public event EventHandler RestartCalibration = (sender, args) => { };

        public CalibrationAssessor(ITimestamper timeStamper)
        {
            _timeStamper = timeStamper;
        }

        public int NumberOfBadTries { get; private set; }

        /// <summary>
        /// Must be called before the first gaze sample. The -1 markers make every Delta huge, so
        /// the first sample always takes the "user away" branch, which stamps focus and dot times
        /// instead of restarting.
        /// </summary>
        public void StartEvaluation()
        {
            _userChangedCalibrationTarget = -1;
            _lastCalibratedDot = -1;
            _lastReceivedGazeDataTimestamp = -1;
            _lastTimeUserMadeProgress = _timeStamper.GetTimestampMs();
        }

        public void ReceivedValidGazeData()
        {
            // timestamp of the previous gaze data event before updating to now.
            var previousGazeDataTimestamp = _lastReceivedGazeDataTimestamp;

            // Updated before the checks, so a restart or re-stamp never re-reads the old gap on
            // the next sample.
            _lastReceivedGazeDataTimestamp = _timeStamper.GetTimestampMs();

            // there is a large gap and gaze data should be redone
            if (Delta(previousGazeDataTimestamp) > TimeSinceUserAwayThreshold)
            {
                // assume user has lost presence
                this.LogInfo("there is a large gap between gaze data timestamps, assume user presence was lost and then returned");

                // same as ChangedFocus
                this.ChangedFocus();

                // same as SuccessfullyCalibratedADot, note that ChangedFocus must be called first to get correct results
                this.SuccessfullyCalibratedADot();
            }
            // if the change in time since calibration focus target or calibrated a dot is greater than threshold should restart calibration
            else if (Delta(_userChangedCalibrationTarget) > TimeThreshold && Delta(_lastCalibratedDot) > TimeThreshold)
            {
                // should restart calibration
                this.LogInfo("a gap between gaze data timestamps is too large, should restart calibration");
                // Reached only when both the focus change and the last calibrated dot are more
                // than 4000 ms old, and gaze arrived within the last 500 ms. It fires on every
                // such sample until one of those timestamps is refreshed.
                this.TriggerRestartOfCalibration();
            }
            else if (Delta(_lastTimeUserMadeProgress) > TimeWithGazeUntilRestart)
            {
                // should restart calibration
                this.LogInfo("a gap between user progress timestamps is too large, should restart calibration");
                // Progress only counts calibrated dots. Focus changes alone do not prevent this
                // restart after 10000 ms.
                this.TriggerRestartOfCalibration();
            }
        }

        public void ChangedFocus()
        {
            _userChangedCalibrationTarget = _timeStamper.GetTimestampMs();
        }

        public void SuccessfullyCalibratedADot()
        {
            _lastCalibratedDot = _timeStamper.GetTimestampMs();
            // A calibrated dot also counts as progress, which resets the 10000 ms window.
            _lastTimeUserMadeProgress = _lastCalibratedDot;
        }

        private void TriggerRestartOfCalibration()
        {
            this.LogInfo("Calibration restart triggering");

            // Counted before the event is raised, so handlers already see the new count.
            this.NumberOfBadTries++;
            this.RestartCalibration(this, null);
        }

        private double Delta(double timestamp)
        {
            // Against a -1 marker this returns roughly the current time, which is always above
            // every threshold.
            return _timeStamper.GetTimestampMs() - timestamp;
        }
    }
}
