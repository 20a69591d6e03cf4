/*
 * Decides a hardware gaze test by counting tracker samples into one-second slots and checking, on
 * each timer tick, whether the most recent window of slots holds enough samples with both eyes.
 * StartValidation sizes the slot arrays to the timeout, creates a one-second timer and records the
 * start time. HandleGazeData then increments the slot at the current index, and TimerOnTick
 * advances that index. The tick handler raises ValidationDone through HandleValidationDone as soon
 * as a window reaches the required count, or fails once the last slot has been judged.
 * AbortValidation and Dispose detach the timer, and any tick that arrives afterwards does nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using Tobii.Common.Logging;
using Tobii.EyeX.Common;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common.Timers;
using Tobii.EyeX.Configuration.Extensions;
using Tobii.StreamEngine;

namespace Tobii.EyeX.Configuration.HardwareTest
{
    /// <summary>
    /// Result handed to ValidationDone listeners: the pass flag, the time since StartValidation,
    /// and a free-text detail that is set after construction.
    /// </summary>
    public class ValidationResultEventArgs : EventArgs
    {
        public ValidationResultEventArgs(bool passed, TimeSpan passedValidationTime)
        {
            PassedValidationTime = passedValidationTime;
            Passed = passed;
        }

        public TimeSpan PassedValidationTime { get; }

        public bool Passed { get; }

        public string DetailedInfo { get; set; }
    }

    public class GazeDataValidator : DisposableBase, IGazeDataValidator
    {
        private readonly ITimerFactory _timerFactory;

        private readonly object _lockObject = new object();

        private ITimer _timer;
        
        private DateTime _startTime;
        /// <summary>
        /// Slot that HandleGazeData writes to. It counts whole ticks since the start and runs from
        /// 0 up to the timeout seconds minus one.
        /// </summary>
        private int _currentIndex;

        private int _requiredSamples;
        private int _sampleTimeSeconds;
        private int _validationTimeoutSeconds;
        
        /// <summary>
        /// Each array has one slot per second of the timeout. Only the both-eyes array decides the
        /// outcome; the one-eye arrays are only logged.
        /// </summary>
        private int[] _numberOfValidGazeDataPointsPerSecond;
        private int[] _numberOfOnlyLeftGazeDataPointsPerSecond;
        private int[] _numberOfOnlyRightGazeDataPointsPerSecond;

        public GazeDataValidator(ITimerFactory timerFactory)
        {
            _timerFactory = timerFactory;
        }

        public event EventHandler<ValidationResultEventArgs> ValidationDone;

        public void HandleGazeData(tobii_gaze_data_t gazeData)
        {
            Vector2 leftPointOnDisplayNormalized = gazeData.left.gaze_point_on_display_normalized_xy.ToVector2();
            Vector2 rightPointOnDisplayNormalized = gazeData.right.gaze_point_on_display_normalized_xy.ToVector2();
            
            // A zero normalized point marks an eye with no gaze. A sample where neither eye has
            // gaze is counted nowhere.
            if (leftPointOnDisplayNormalized != Vector2.Zero && rightPointOnDisplayNormalized != Vector2.Zero)
            {
                _numberOfValidGazeDataPointsPerSecond[_currentIndex]++;
            }
            else if (leftPointOnDisplayNormalized != Vector2.Zero)
            {
                _numberOfOnlyLeftGazeDataPointsPerSecond[_currentIndex]++;
            }
            else if (rightPointOnDisplayNormalized != Vector2.Zero)
            {
                _numberOfOnlyRightGazeDataPointsPerSecond[_currentIndex]++;
            }
        }

        public void StartValidation(int requiredSamples, int sampleTimeSeconds, int validationTimeoutSeconds)
        {
            Init(requiredSamples, sampleTimeSeconds, validationTimeoutSeconds);

            // Init has already run, so the arrays are replaced even when this check throws.
            if(_sampleTimeSeconds > _validationTimeoutSeconds)
                throw new InvalidOperationException("Sample time cannot be greater than validation timeout");

            lock (_lockObject)
            {
                // Detaches any earlier run first. DisposeTimer locks the same object, and C# locks
                // are reentrant, so nesting it here cannot deadlock.
                DisposeTimer();
                ResetCounters();

                _timer = _timerFactory.CreateTimer();
                _timer.Interval = TimeSpan.FromSeconds(1);
                _timer.Tick += TimerOnTick;

                _startTime = DateTime.Now;

                _timer.StartTimer();
            }
        }

        public void AbortValidation()
        {
            DisposeTimer();
        }

        private void Init(int requiredSamples, int sampleTimeSeconds, int validationTimeoutSeconds)
        {
            _requiredSamples = requiredSamples;
            _sampleTimeSeconds = sampleTimeSeconds;
            _validationTimeoutSeconds = validationTimeoutSeconds;

            _numberOfValidGazeDataPointsPerSecond = new int[_validationTimeoutSeconds];
            _numberOfOnlyLeftGazeDataPointsPerSecond = new int[_validationTimeoutSeconds];
            _numberOfOnlyRightGazeDataPointsPerSecond = new int[_validationTimeoutSeconds];
            _currentIndex = 0;
        }

        private void TimerOnTick(object sender, EventArgs eventArgs)
        {
            lock (_lockObject)
            {
                // DisposeTimer clears _timer under this same lock, so a tick that arrives after an
                // abort exits here.
                if (_timer == null)
                {
                    return;
                }

                // Until the window is full, a tick only advances the index. Example: with a sample
                // time of 3, the first two ticks move the index to 1 and then to 2.
                if (_currentIndex < _sampleTimeSeconds - 1)
                {
                    _currentIndex++;
                    _timer.StartTimer();
                    return;
                }

                // Sums from the first slot of the window to the end of the array. Slots after
                // _currentIndex have not been written yet and are still zero, so the total covers
                // only the last sampleTimeSeconds seconds. Example: sample time 3 and index 5 skip
                // 3 slots and sum slots 3, 4 and 5.
                int numberOfValidGazeDataPointsDuringSampleTime =
                    _numberOfValidGazeDataPointsPerSecond.Skip(_currentIndex - (_sampleTimeSeconds - 1)).Sum();

                // Passing and failing both return without calling StartTimer. Continuing ticks
                // restart the timer.
                if (numberOfValidGazeDataPointsDuringSampleTime >= _requiredSamples)
                {
                    HandleValidationDone(true,
                        $"Valid gaze point during sample time = {numberOfValidGazeDataPointsDuringSampleTime}",
                        "");
                    return;
                }

                // Example: with a timeout of 10, failure comes on the tick that judges index 9,
                // provided no earlier window passed.
                if (_currentIndex == _validationTimeoutSeconds - 1)
                {
                    HandleValidationDone(false,
                        "Not enough gaze points per sample time within timeout",
                        "");
                    return;
                }

                _currentIndex++;
                _timer.StartTimer();
            }
        }

        private void HandleValidationDone(bool passed, string logMessage, string message)
        {
            var validationTime = DateTime.Now - _startTime;

            // Example: 7.5 seconds gives "7.5" and 7 seconds gives "7.0". The invariant culture
            // keeps a dot as the separator.
            string validationTimeText = validationTime.TotalSeconds.ToString("0.0#", CultureInfo.InvariantCulture);

            string passedText = passed ? "passed" : "failed";

            this.LogInfo($@"Hardware test {passedText}. {logMessage}. Validation time {validationTimeText}s");
            // Logs one line per slot, from 0 through the index that was judged last.
            for (var i = 0; i <= _currentIndex; i++)
            {
                this.LogInfo($@"Collected gaze data for interval (second) {i}: Gaze points with both eyes = {_numberOfValidGazeDataPointsPerSecond[i]}, Left only gaze points {_numberOfOnlyLeftGazeDataPointsPerSecond[i]}, Right only gaze points {_numberOfOnlyRightGazeDataPointsPerSecond[i]}");
            }

            ValidationDone?.Invoke(this, new ValidationResultEventArgs(passed, validationTime)
                                                {
                                                    DetailedInfo = message
                                                }
                                  );
        }

        private void ResetCounters()
        {
            for (var i = 0; i < _validationTimeoutSeconds; i++)
            {
                _numberOfValidGazeDataPointsPerSecond[i] = 0;
                _numberOfOnlyRightGazeDataPointsPerSecond[i] = 0;
                _numberOfOnlyLeftGazeDataPointsPerSecond[i] = 0;
            }
        }

        private void DisposeTimer()
        {
            lock (_lockObject)
            {
                if (_timer == null)
                {
                    return;
                }
                // Unhooking the handler, stopping the timer and clearing the field together stop
                // this instance from reacting to the old timer.
                _timer.Tick -= TimerOnTick;
                _timer.StopTimer();
                _timer = null;
            }
        }

        /// <summary>
        /// Releases only the timer, whether or not managed resources are being disposed.
        /// </summary>
        protected override void Dispose(bool isDisposingManagedResources)
        {
            DisposeTimer();
        }
    }
}
