/*
 * Drives an eye-tracker calibration session for a WPF view: it connects to the tracker, shows
 * groups of calibration points supplied by a CalibrationStateManager, picks the point the user is
 * looking at from live gaze samples, adds tracker data for it, and computes the calibration when
 * every point in the current group is done. Gaze callbacks feed DetermineFocusedCalibrationTarget
 * or UseFirstCalibrationTarget, which start CalibratePointAsync, which in turn calls
 * ComputeAndSetCalibrationAsync and ProceedToNextState. UI steps are raised as events through the
 * dispatcher; many carry a TaskCompletionSource that a handler must complete before the flow
 * continues. A state-manager hash taken before each such wait lets a continuation stop if the
 * session was reset meanwhile. Tracker errors funnel into HandledError, which aborts at most once
 * and reports the result through CalibrationCompleted.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Tobii.Common.Logging;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Common.Utils;
using Tobii.EyeX.Configuration.Calibration.PopCalibration;
using Tobii.EyeX.Configuration.ConfigurationFlows;
using Tobii.EyeX.Configuration.Extensions;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common.Extensions;
using Tobii.EyeX.Configuration.Common.StreamEngine;
using Tobii.EyeX.Configuration.Common.Statistics;
using Tobii.Interaction.Framework;
using Tobii.StreamEngine;

namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    /// <summary>
    /// The events below start with empty delegates, so they can be invoked directly without a null
    /// check.
    /// </summary>
    public class CalibrationProcessViewModel : PropertyChangedBase, IStep, ICalibrationProcessViewModel
    {
        /// <summary>
        /// Fraction of half the smallest point-to-point distance used as a point's focus radius.
        /// </summary>
        private const double RadiusSizeModifier = 0.45;
        private readonly IInvoker _dispatcher;
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly IStatisticsRecorder _statisticsRecorder;
        private readonly CalibrationAssessor _calibrationAssessor;
        /// <summary>
        /// Restarted on every valid multi-point gaze sample with OnGazeTimeout as its action, 250
        /// ms apart.
        /// </summary>
        private readonly ThrottledInvoker _gazeLeft = new ThrottledInvoker(millisecondsBetweenEvents: 250);
        /// <summary>
        /// Used only for quick calibration, restarted with OnUserLeft at start and on every valid
        /// gaze sample, 8000 ms apart.
        /// </summary>
        private readonly ThrottledInvoker _userLeft = new ThrottledInvoker(millisecondsBetweenEvents: 8000);
        private CalibrationStateManager _calibrationStateManager;
        private IConnectedEyeTracker _tracker;
        private CalibrationPoint[] _calibrationPoints;
        private CalibrationParameters _calibrationParameter;
        private Point? _stimuliPosition;
        private double _targetSmallStimuliSize;
        private readonly CalibrationStatisticsDataHolder _statisticsData = new CalibrationStatisticsDataHolder();
        private readonly ExponentialSmoothingFilter _proximityFilter = new ExponentialSmoothingFilter();
        private tobii_device_info_t _deviceInfo;
        /// <summary>
        /// Calibration read from the tracker before the first clear, kept so a recalibration can be
        /// layered on top of it.
        /// </summary>
        private byte[] _previousCalibration;
        /// <summary>
        /// True while ComputeAndSetCalibrationAsync runs; SafeDisposeOfTracker waits until it drops
        /// back to false.
        /// </summary>
        private bool _computing;

        public event EventHandler Activated = delegate { };
        public event EventHandler<CompletionEventArgs<object>> ConnectionCompleted = delegate { };
        public event EventHandler<CompletionEventArgs<object>> AllCalibrationPointsFinished = delegate { };
        public event EventHandler<CompletionEventArgs<object>> ShowCalibrationCompleted = delegate { };
        public event EventHandler ComputingCalibration = delegate { };
        public event EventHandler<int> CalibrationPointLostFocus = delegate { };
        public event EventHandler ComputingCalibrationCompleted = delegate { };
        public event EventHandler<int> CalibrationPointGainedFocus = delegate { };
        public event EventHandler<CompletionEventArgs<int>> CalibrationPointCalibrated = delegate { };
        public event EventHandler StimuliActivated = delegate { };
        public event EventHandler<CompletionEventArgs<CalibrationPoints>> CalibrationPointsSet = delegate { };
        public event EventHandler<CalibrationProcessEventArgs> CalibrationCompleted = delegate { };
        public event EventHandler<CompletionEventArgs<object>> FirstPointCalibrationCompleted = delegate { };
        public event EventHandler<CompletionEventArgs<ResetReason, bool>> ResetCalibration = delegate { };

        public CalibrationProcessViewModel(
            IInvoker dispatcher,
            IStatisticsRecorder statisticsRecorder,
            CalibrationAssessor calibrationAssessor,
            IConnectedEyeTrackerFactory connectedEyeTrackerFactory)
        {
            _dispatcher = dispatcher;
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
            _statisticsRecorder = statisticsRecorder;
            _calibrationAssessor = calibrationAssessor;
            // Neutral multiplier: the focus radius is used unscaled until proximity data arrives.
            ProximityModifier = 1.0;
        }

        public CalibrationType CalibrationType { get; set; }

        /// <summary>
        /// Set in screen units, after the normalized gaze point has been multiplied by
        /// ScreenBounds.
        /// </summary>
        public Vector2 GazePosition { get; private set; }

        public Vector2 ScreenBounds { get; set; }

        public bool IsIntegrationTypeBuiltInBase { get; set; }

        public Point? StimuliPosition
        {
            get { return _stimuliPosition; }
            set { Set(ref _stimuliPosition, value); }
        }

        public double TargetSmallStimuliSize
        {
            get { return _targetSmallStimuliSize; }
            set { Set(ref _targetSmallStimuliSize, value); }
        }

        public bool ShowWelcomeMessage { get; set; }

        /// <summary>
        /// Radius around each point within which gaze counts as looking at it, in the same units as
        /// ScreenBounds.
        /// </summary>
        public double ZoneRadiusInDiu { get; private set; }

        /// <summary>
        /// Scales ZoneRadiusInDiu in GetClosestIndex; it grows above 1 when the left eye is at a
        /// negative normalized track-box depth.
        /// </summary>
        public double ProximityModifier { get; private set; }

        /// <summary>
        /// Entry point of a session; async void, so callers are not told when it finishes and
        /// TobiiApiException is caught here and routed to HandledError.
        /// </summary>
        public async void InitCalibrationProcess(CalibrationParameters calibrationParameters)
        {
            _calibrationParameter = calibrationParameters;
            InitCalibrationStateManager();
            // Points are loaded before connecting, so ZoneRadiusInDiu and the CalibrationPointsSet
            // event are ready when calibration starts.
            SetCalibrationPointsAndUpdateZoneRadius(_calibrationStateManager.GetCalibrationPoints());

            try
            {
                // The tracker is created, subscribed and started only once; later calls reuse it
                // until SafeDisposeOfTracker clears the field.
                if (_tracker == null)
                {
                    _tracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(calibrationParameters.TrackerUri);
                    _deviceInfo = _tracker.GetDeviceInfo();
                    _tracker.GazeData += OnGazeData;
                    _tracker.ConnectedEyeTrackerError += OnEyeTrackerConnectionError;
                    _tracker.StartTracking();
                }

                Mouse.OverrideCursor = Cursors.None;

                // Device info is read again on a worker thread so the statistics calls do not
                // block the caller; a missing firmware version is recorded as an empty string.
                await Task.Run(() =>
                {
                    var info = _tracker.GetDeviceInfo();
                    _statisticsRecorder.Record("calibration.info.firmware.version", info.firmware_version != null ? info.firmware_version.ToFirmwareVersion() : "");
                    _statisticsRecorder.Record("calibration.info.eyexcontrollercore.version", info.firmware_version != null ? info.firmware_version.ToEyeXControllerVersion() : "");
                    _statisticsRecorder.Record("calibration.info.eyetracker.generation", info.generation);
                    _statisticsRecorder.Record("calibration.info.eyetracker.model", info.model);
                });

                // Not awaited; StartCalibrationAsync handles its own tracker errors.
                StartCalibrationAsync().Forget();

                // Arms the user-left timer straight away, so a quick calibration aborts even if no
                // valid gaze sample ever arrives.
                if (CalibrationType == CalibrationType.QuickCalibration)
                {
                    _userLeft.Reset();
                    _userLeft.Trigger(OnUserLeft);
                }
            }
            catch (TobiiApiException exception)
            {
                HandledError(exception.ResultCode);
            }
        }

        private void OnEyeTrackerConnectionError(object sender, EyeTrackerErrorEventArgs e)
        {
            this.LogWarning(string.Format(CultureInfo.InvariantCulture, "NewCalibrationProcess Connection Error - {0} with message: {1}", e.ResultCode, e.Message));
            HandledError(e.ResultCode);
        }

        /// <summary>
        /// Builds a new state manager from the parameters' points; the first argument is true for
        /// guest and quick calibrations. Replacing the object also changes the value later checked
        /// by VerifyHashCode.
        /// </summary>
        private void InitCalibrationStateManager()
        {
            _calibrationStateManager = new CalibrationStateManager(
                CalibrationType == CalibrationType.GuestCalibration ||
                CalibrationType == CalibrationType.QuickCalibration,
                _calibrationParameter.GetCalibrationPoints().Select(p => new CalibrationPoint(p)).ToArray());

            _calibrationStateManager.ResetAbortedState();
        }

        /// <summary>
        /// Restores the cursor on the dispatcher, detaches gaze handling and stops the tracker,
        /// then disposes it. A failing stop call goes through HandledError and can abort and report
        /// the session.
        /// </summary>
        public void Stop()
        {
            _dispatcher.BeginInvoke(() => { Mouse.OverrideCursor = Cursors.Arrow; });

            try
            {
                if (_tracker != null)
                {
                    _tracker.GazeData -= OnGazeData;
                    _tracker?.StopTracking();
                    _tracker?.StopCalibration();
                }
            }
            catch (TobiiApiException exception)
            {
                HandledError(exception.ResultCode);
            }

            SafeDisposeOfTracker();
        }

        public void Resume() { }

        public void Pause() { }

        public void Activate()
        {
            // Activated is never null here because of its empty-delegate initializer, so the
            // null-conditional is only a guard.
            Activated?.Invoke(this, null);
        }

        public void Deactivate()
        {
            // Disposes without stopping tracking or calibration first, unlike Stop.
            SafeDisposeOfTracker();
        }

        /// <summary>
        /// Advances only out of the init state, so a repeated call after the first point is shown
        /// does nothing.
        /// </summary>
        private void FirstPointVisible()
        {
            if (_calibrationStateManager.IsInInitState)
            {
                ProceedToNextState();
            }
        }

        /// <summary>
        /// Restarts the tracker calibration after a reset, waits for a ConnectionCompleted handler
        /// to finish its TaskCompletionSource, then shows the first point again.
        /// </summary>
        private async void ResetAnimationCompleted()
        {
            try
            {
                _tracker.StopCalibration();
                if (!TryStartCalibration())
                {
                    return;
                }
                var tcs = new TaskCompletionSource<object>();
                _dispatcher.BeginInvoke(() => ConnectionCompleted(this, new CompletionEventArgs<object>(tcs)));
                await tcs.Task;
                FirstPointVisible();
            }
            catch (TobiiApiException exception)
            {
                HandledError(exception.ResultCode);
            }
        }

        /// <summary>
        /// Handler for the assessor's RestartCalibration event. It unsubscribes itself first, since
        /// ProceedToNextState subscribes again each time the single-point stage is left, and a
        /// second subscription would run this twice.
        /// </summary>
        private async void OnBadCalibration(object sender, EventArgs e)
        {
            try
            {
                this.LogInfo("Bad calibration event fired.");
                _calibrationAssessor.RestartCalibration -= OnBadCalibration;

                InitCalibrationStateManager();

                ShowWelcomeMessage = false;

                // Waits until the view's ResetCalibration handler completes the task before
                // touching the tracker again.
                var tcs = new TaskCompletionSource<bool>();
                _dispatcher.BeginInvoke(() => ResetCalibration(this, new CompletionEventArgs<ResetReason, bool>(tcs, ResetReason.BadCalibration)));
                await tcs.Task;

                // On the first bad try of a quick calibration the tracker calibration is restarted
                // and read back, and the result is reported as Success. Every other case restarts
                // the flow through ResetAnimationCompleted, which is not awaited.
                if (_calibrationAssessor.NumberOfBadTries == 1
                    && CalibrationType == CalibrationType.QuickCalibration)
                {
                    _tracker.StopCalibration();
                    if (!TryStartCalibration())
                    {
                        return;
                    }

                    var calibration = _tracker.GetCalibration();

                    _dispatcher.BeginInvoke(() => CalibrationCompleted(this, new CalibrationProcessEventArgs(calibration, CalibrationResult.Success)));
                }
                else
                {
                    ResetAnimationCompleted();
                }
            }
            catch (TobiiApiException exception)
            {
                HandledError(exception.ResultCode);
            }
        }

        /// <summary>
        /// Evaluation and the bad-calibration subscription start when leaving the single-point
        /// stage, before Proceed moves to the next state.
        /// </summary>
        private void ProceedToNextState()
        {
            if (_calibrationStateManager.IsInSinglePointCalibration)
            {
                _calibrationAssessor.StartEvaluation();
                _calibrationAssessor.RestartCalibration += OnBadCalibration;
            }

            // When Proceed returns false, no new points are loaded and the current array stays.
            if (!_calibrationStateManager.Proceed()) return;

            SetCalibrationPointsAndUpdateZoneRadius(_calibrationStateManager.GetCalibrationPoints());
        }

        /// <summary>
        /// Waits for the view to finish its first-point animation before stopping the dot and
        /// moving on to the multi-point stage.
        /// </summary>
        private async void FinalizeFirstPoint()
        {
            var tcs = new TaskCompletionSource<object>();
            _dispatcher.BeginInvoke(() =>
                FirstPointCalibrationCompleted(this, new CompletionEventArgs<object>(tcs)));
            await tcs.Task;
            _calibrationStateManager.StopCalibratingDot();
            ProceedToNextState();
        }

        /// <summary>
        /// Reads the final calibration and reports it. With NO_ERROR passed, GetResult returns
        /// Success for any non-null calibration and AllPointsFailed for null.
        /// </summary>
        public void ResolveCalibrationCompleted()
        {
            try
            {
                this.LogInfo("ResolveCalibrationCompleted");

                _dispatcher.BeginInvoke(() => { Mouse.OverrideCursor = Cursors.Arrow; });
                var calibration = _tracker.GetCalibration();
                var result = GetResult(calibration, tobii_error_t.TOBII_ERROR_NO_ERROR);
                _dispatcher.BeginInvoke(() => CalibrationCompleted(this, new CalibrationProcessEventArgs(calibration, result)));
            }
            catch (TobiiApiException exception)
            {
                HandledError(exception.ResultCode);
            }
        }

        /// <summary>
        /// Smallest distance between any two points after scaling to screen units. Example on a
        /// 1920x1080 screen: (0.1, 0.1) and (0.5, 0.1) become (192, 108) and (960, 108), which are
        /// 768 apart. With fewer than two points the result stays double.MaxValue.
        /// </summary>
        private double ClosestDistance(CalibrationPoint[] calibrationPoints)
        {
            var closestDistance = double.MaxValue;
            foreach (var p1 in calibrationPoints)
            {
                var point1 = p1.Point * ScreenBounds;

                foreach (var p2 in calibrationPoints)
                {
                    if (p1 == p2) continue;

                    var point2 = p2.Point * ScreenBounds;

                    var distance = (point1 - point2).Length();

                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                    }
                }
            }
            return closestDistance;
        }

        private void OnGazeData(object sender, tobii_gaze_data_t e)
        {
            // Samples are ignored until the state manager reports it is ready, e.g. while a point
            // transition animation is running.
            if (!_calibrationStateManager.IsReadyToCalibrate) return;
            if (e.left.gaze_origin_validity == tobii_validity_t.TOBII_VALIDITY_VALID)
            {
                // Only a negative normalized depth of the left eye changes the modifier; the depth
                // is capped at 1 and smoothed with weight 0.6. For example, a smoothed value of
                // 0.45 gives 1 + 0.45 / 0.45 = 2, doubling the focus radius, while any positive
                // depth resets it to 1.
                if (e.left.eye_position_in_track_box_normalized_xyz.z < 0)
                {
                    var z = (float)Math.Min(-e.left.eye_position_in_track_box_normalized_xyz.z, 1);
                    _proximityFilter.AddNewGazePoint(0, new Vector2(z, 0), 0.6);
                    ProximityModifier = 1 + 1 / 0.45 * _proximityFilter.Current.X;
                }
                else if (e.left.eye_position_in_track_box_normalized_xyz.z > 0)
                {
                    ProximityModifier = 1;
                }
            }

            // Vector2.Zero marks "no usable gaze"; a sample whose point is exactly (0, 0) is
            // therefore discarded at the check below.
            var gazePosition = Vector2.Zero;
            switch (_calibrationParameter.TrackedEyes)
            {
                case TrackedEyes.Both:
                    {
                        var left = e.left.gaze_point_validity == tobii_validity_t.TOBII_VALIDITY_VALID ?
                            e.left.gaze_point_on_display_normalized_xy.ToVector2() : Vector2.Zero;
                        var right = e.right.gaze_point_validity == tobii_validity_t.TOBII_VALIDITY_VALID ?
                            e.right.gaze_point_on_display_normalized_xy.ToVector2() : Vector2.Zero;

                        // Averages both eyes when both are valid; e.g. left (0.4, 0.5) and right
                        // (0.6, 0.5) give (0.5, 0.5). With one valid eye that eye is used alone.
                        if (left != Vector2.Zero && right != Vector2.Zero)
                        {
                            gazePosition = new Vector2((left.X + right.X) / 2, (left.Y + right.Y) / 2);
                        }
                        else if (left != Vector2.Zero)
                        {
                            gazePosition = left;
                        }
                        else if (right != Vector2.Zero)
                        {
                            gazePosition = right;
                        }
                    }
                    break;
                case TrackedEyes.LeftOnly:
                    gazePosition = e.left.gaze_point_on_display_normalized_xy.ToVector2();
                    break;
                case TrackedEyes.RightOnly:
                    gazePosition = e.right.gaze_point_on_display_normalized_xy.ToVector2();
                    break;
            }

            if (gazePosition == Vector2.Zero)
            {
                return;
            }

            // Any valid sample postpones the quick-calibration abort in OnUserLeft.
            if (CalibrationType == CalibrationType.QuickCalibration)
            {
                _userLeft.Reset();
                _userLeft.Trigger(OnUserLeft);
            }

            _calibrationAssessor.ReceivedValidGazeData();

            gazePosition *= ScreenBounds;
            GazePosition = gazePosition;

            // In the multi-point stage the focused point is chosen from gaze; the system timestamp
            // is converted from microseconds to milliseconds, e.g. 5,000,000 becomes 5000. In the
            // single-point stage the only point is used whenever no calibration is running.
            if (!_calibrationStateManager.IsInSinglePointCalibration)
            {
                DetermineFocusedCalibrationTarget(gazePosition, e.timestamp_system_us / 1000d);
            }
            else if (_calibrationStateManager.IsInSinglePointCalibration && !_calibrationStateManager.IsCalibrating)
            {
                UseFirstCalibrationTarget();
            }
        }

        /// <summary>
        /// Restarts the gaze timeout, updates the focused point, and starts calibrating it when
        /// focus sits on a point other than the one being calibrated and no calibration is in
        /// progress.
        /// </summary>
        private void DetermineFocusedCalibrationTarget(Vector2 gazePosition, double timestamp)
        {
            _gazeLeft.Reset();
            _gazeLeft.Trigger(OnGazeTimeout);

            var newClosestIndex = GetClosestIndex(gazePosition);
            ResolveFocusedCalibrationPoint(newClosestIndex, timestamp);

            if (_calibrationStateManager.CalibrationPointIndex != _calibrationStateManager.FocusedIndex &&
                _calibrationStateManager.FocusedIndex > -1)
            {
                // The assessor is told about every such focus change, even when a calibration is
                // already running and no new one starts.
                _calibrationAssessor.ChangedFocus();

                if (!_calibrationStateManager.IsCalibrating)
                {
                    CalibratePointAsync().Forget();
                }
            }
        }

        /// <summary>
        /// Reports an aborted calibration with no calibration data; nothing here stops the tracker.
        /// </summary>
        private void OnUserLeft()
        {
            this.LogInfo("User left during calibration, will abort the calibration now.");
            _dispatcher.BeginInvoke(() => CalibrationCompleted(this, new CalibrationProcessEventArgs(null, CalibrationResult.Aborted)));
        }

        /// <summary>
        /// The single-point stage always focuses index 0 with timestamp 0 and starts calibrating it
        /// straight away.
        /// </summary>
        private void UseFirstCalibrationTarget()
        {
            _calibrationStateManager.SetFocusedPoint(0, 0);
            _dispatcher.BeginInvoke(() => CalibrationPointGainedFocus(this, 0));
            CalibratePointAsync().Forget();
        }

        /// <summary>
        /// Keeps the same focus by refreshing its timestamp; a result of -1 leaves the old focus
        /// untouched. A different point takes focus only when nothing is focused or
        /// WouldItBeSuitableToChange allows it for this timestamp. Lost and gained focus events are
        /// raised only for points not yet calibrated.
        /// </summary>
        private void ResolveFocusedCalibrationPoint(int newClosestIndex, double timestamp)
        {
            var currentFocusedIndex = _calibrationStateManager.FocusedIndex;

            if (currentFocusedIndex == newClosestIndex)
            {
                _calibrationStateManager.SetFocusedPoint(currentFocusedIndex, timestamp);
                return;
            }

            if (newClosestIndex > -1)
            {
                if (_calibrationStateManager.WouldItBeSuitableToChange(timestamp) || currentFocusedIndex == -1)
                {
                    if (currentFocusedIndex > -1 && !_calibrationPoints[currentFocusedIndex].Calibrated)
                    {
                        this.LogInfo("Lost focus: " + currentFocusedIndex);
                        _dispatcher.BeginInvoke(() => CalibrationPointLostFocus(this, currentFocusedIndex));
                    }

                    _calibrationStateManager.SetFocusedPoint(newClosestIndex, timestamp);

                    if (newClosestIndex > -1 && !_calibrationPoints[newClosestIndex].Calibrated)
                    {
                        this.LogInfo("Gained focus: " + newClosestIndex);
                        _dispatcher.BeginInvoke(() => CalibrationPointGainedFocus(this, newClosestIndex));
                    }
                }
            }
        }


        /// <summary>
        /// Stores the new point set and sizes the focus zone. A single-point stage gets a radius of
        /// the larger screen dimension; otherwise it is half the closest spacing times 0.45, e.g.
        /// 768 / 2 * 0.45 = 172.8. An empty array is ignored and the previous points stay.
        /// </summary>
        private async void SetCalibrationPointsAndUpdateZoneRadius(CalibrationPoint[] calibrationPoints)
        {
            if (calibrationPoints.Length == 0)
            {
                return;
            }

            _calibrationPoints = calibrationPoints;

            if (_calibrationStateManager.IsInSinglePointCalibration)
            {
                ZoneRadiusInDiu = Math.Max(ScreenBounds.X, ScreenBounds.Y);
            }
            else
            {
                var closestDistance = ClosestDistance(_calibrationPoints);

                ZoneRadiusInDiu = closestDistance / 2 * RadiusSizeModifier;
                _calibrationStateManager.TransitionAnimationInitiated();
            }

            // Taken before the view animates the new points, so a reset during the animation stops
            // the transition from being marked finished.
            var hash = _calibrationStateManager.GetHashCode();

            var points = new CalibrationPoints(_calibrationPoints.Select(i => i.Point).ToArray());

            var tcs = new TaskCompletionSource<object>();
            var args = new CompletionEventArgs<CalibrationPoints>(tcs, points);
            _dispatcher.BeginInvoke(() => CalibrationPointsSet(this, args));
            await tcs.Task;

            if (!_calibrationStateManager.VerifyHashCode(hash)) return;

            _calibrationStateManager.TransitionAnimationFinished();

            // Ends any dot calibration that was still marked as running when the transition
            // finishes.
            if (_calibrationStateManager.IsCalibrating)
            {
                _calibrationStateManager.StopCalibratingDot();
            }
        }

        /// <summary>
        /// Returns the nearest uncalibrated point within ZoneRadiusInDiu * ProximityModifier, or -1
        /// if none is in range. The strict comparisons keep the lower index on equal distances.
        /// </summary>
        private int GetClosestIndex(Vector2 gazePosition)
        {
            var newClosestIndex = -1;
            var newClosestDistance = double.MaxValue;
            for (var i = 0; i < _calibrationPoints.Length; i++)
            {
                if (_calibrationPoints[i].Calibrated) continue;

                var point = _calibrationPoints[i].Point * ScreenBounds;
                var distance = (gazePosition - point).Length();

                if (distance < newClosestDistance && distance < ZoneRadiusInDiu * ProximityModifier)
                {
                    newClosestDistance = distance;
                    newClosestIndex = i;
                }
            }
            return newClosestIndex;
        }

        /// <summary>
        /// Called when gaze samples stop: the user is marked absent and a focused, uncalibrated
        /// point gets a lost-focus event. An InvalidOperationException from these calls is only
        /// logged.
        /// </summary>
        private void OnGazeTimeout()
        {
            try
            {
                var currentFocusedIndex = _calibrationStateManager.FocusedIndex;
                this.LogInfo("Gaze timeout occured reseting focused point " + currentFocusedIndex);

                _calibrationStateManager.UserIsNotPresent();
                if (currentFocusedIndex > -1
                    && !_calibrationPoints[currentFocusedIndex].Calibrated)
                {
                    _dispatcher.BeginInvoke(() => CalibrationPointLostFocus(this, currentFocusedIndex));
                }
            }
            catch (InvalidOperationException ioe)
            {
                this.LogWarning(ioe.Message);
            }
        }

        /// <summary>
        /// The previous calibration is read once, before StartCalibration and ClearCalibration run,
        /// because the clear would remove it from the tracker. Writing it back afterwards makes new
        /// points add to the old calibration.
        /// </summary>
        private bool TryStartCalibration()
        {
            if (ShouldImproveCalibration && _previousCalibration == null)
            {
                _previousCalibration = _tracker.GetCalibration();
            }

            _tracker.StartCalibration();
            this.LogInfo("Start calibration complete.");

            _tracker.ClearCalibration();
            this.LogInfo("Cleared calibration.");

            if (ShouldImproveCalibration)
            {
                if (_previousCalibration == null)
                {
                    this.LogInfo("Can not improve current calibration as there is no calibration data for current profile");
                    return true;
                }

                _tracker.SetCalibration(_previousCalibration);
                this.LogInfo("Set previous calibration data.");
            }
            return true;
        }

        [SuppressMessage("ReSharper", "BitwiseOperatorOnEnumWithoutFlags")]
        private bool ShouldImproveCalibration
        {
            get
            {
                // Improving an existing calibration only applies to Recalibration and is
                // skipped for the G5 and IS3 generations.
                return CalibrationType == CalibrationType.Recalibration
                       && _deviceInfo.generation != "G5"
                       && _deviceInfo.generation != "IS3";
            }
        }

        /// <summary>
        /// Marks the start time for the duration statistic, starts the tracker calibration, waits
        /// for the ConnectionCompleted handler and then shows the first point. A reset during the
        /// wait is detected through the hash and ends the method.
        /// </summary>
        private async Task StartCalibrationAsync()
        {
            _statisticsData.CalibrationStarted = DateTime.UtcNow;
            try
            {
                if (!TryStartCalibration())
                {
                    return;
                }

                var hash = _calibrationStateManager.GetHashCode();
                var tcs = new TaskCompletionSource<object>();
                _dispatcher.BeginInvoke(() => ConnectionCompleted(this, new CompletionEventArgs<object>(tcs)));
                await tcs.Task;

                if (!_calibrationStateManager.VerifyHashCode(hash))
                {
                    return;
                }

                FirstPointVisible();
            }
            catch (TobiiApiException exception)
            {
                HandledError(exception.ResultCode);
            }
        }

        /// <summary>
        /// State and focused index are captured first, so a state change during the awaits below
        /// makes the method return without marking the point.
        /// </summary>
        private async Task CalibratePointAsync()
        {
            var currentState = _calibrationStateManager.CurrentState;
            var focusedPoint = _calibrationStateManager.FocusedIndex;
            var calibrationTarget = _calibrationPoints[focusedPoint];

            _calibrationStateManager.StartCalibrating(focusedPoint);
            StimuliActivated(this, null);

            try
            {
                // AddCalibrationPoint is only called after this pause, so the tracker collects
                // data while the user is looking at the stimulus.
                await Task.Delay(200); //Give the user 200ms to look at the stimuli before calibration
                this.LogInfo("Waited for saccade to end.");

                if (currentState != _calibrationStateManager.CurrentState)
                {
                    return;
                }

                _tracker.AddCalibrationPoint(calibrationTarget.Point.ToTobiiVector2());
                this.LogInfo("Tracker collected enough data for index " + focusedPoint + ", evaluate result.");

                if (currentState != _calibrationStateManager.CurrentState)
                {
                    return;
                }

                // Data collected while focus moved elsewhere is removed from the tracker, and the
                // point stays uncalibrated so it can be retried.
                if (_calibrationStateManager.FocusChangedDuringCalibration)
                {
                    this.LogInfo("Focus changed during calibration. Remove point data.");
                    RemoveCalibrationPoint(calibrationTarget.Point);
                }
                else
                {
                    this.LogInfo("Marking the index, " + focusedPoint + ", as calibrated.");
                    calibrationTarget.Calibrated = true;
                    _calibrationAssessor.SuccessfullyCalibratedADot();

                    if (!_calibrationStateManager.IsInSinglePointCalibration)
                    {
                        this.LogInfo("Calibration of point completed, pop the dot " + _calibrationStateManager.CalibrationPointIndex);
                        var hash = _calibrationStateManager.GetHashCode();
                        var tcs = new TaskCompletionSource<object>();
                        // The pop animation is awaited only when this was the last point, so the
                        // computation starts after the animation and not before.
                        _dispatcher.BeginInvoke(() => CalibrationPointCalibrated(this, new CompletionEventArgs<int>(tcs, focusedPoint)));

                        if (_calibrationPoints.All(x => x.Calibrated))
                        {
                            await tcs.Task;

                            if (!_calibrationStateManager.VerifyHashCode(hash)) return;
                            if (currentState != _calibrationStateManager.CurrentState) return;
                        }
                    }

                    if (_calibrationPoints.All(x => x.Calibrated))
                    {
                        await ComputeAndSetCalibrationAsync();
                    }
                    else
                    {
                        // Releases the dot so the next gaze sample can start calibrating another
                        // point.
                        _calibrationStateManager.StopCalibratingDot();
                        this.LogInfo("Points remaining before computing calibration: " + _calibrationPoints.Count(x => !x.Calibrated));
                    }
                }
            }
            catch (TobiiApiException exception)
            {
                HandledError(exception.ResultCode);
            }
        }

        /// <summary>
        /// Computes the calibration from the points collected so far and decides what comes next:
        /// finish the session, move to the next point group after 700 ms, or finalize the single
        /// first point.
        /// </summary>
        private async Task ComputeAndSetCalibrationAsync()
        {
            _computing = true;
            this.LogInfo("Compute and set calibration: starting");
            var pointCount = _calibrationPoints.Length;

            if (pointCount > 1)
            {
                _dispatcher.BeginInvoke(() => ComputingCalibration(this, null));
            }

            try
            {
                this.LogInfo("Compute and set calibration: computed and set");
                _tracker.ComputeCalibration();
            }
            catch (TobiiApiException exception)
            {
                // For quick calibration a compute error is ignored and the flow continues; for
                // other types HandledError aborts the session and this method stops.
                if (CalibrationType != CalibrationType.QuickCalibration && HandledError(exception.ResultCode))
                {
                    _computing = false;
                    return;
                }
            }

            if (pointCount >= 1)
            {
                _dispatcher.BeginInvoke(() => ComputingCalibrationCompleted(this, null));
            }

            this.LogInfo($@"Compute and set calibration: checking the current state which is {_calibrationStateManager.CurrentState} which is {
                (_calibrationStateManager.IsCurrentStateTheLast ? "" : "not")} the last one");

            // Only after the last state is the tracker calibration stopped, its duration recorded
            // and the final result read back; errors from stopping are ignored.
            if (_calibrationStateManager.IsCurrentStateTheLast)
            {
                _calibrationStateManager.SetCalibrationCompleted();
                this.LogInfo("Compute and set calibration: the last state, cleaning up things");

                _statisticsData.CalibrationCompleted = DateTime.UtcNow;
                _statisticsRecorder.Record("calibration.completed.duration", _statisticsData.GetCalibrationDuration());

                try
                {
                    _tracker.StopCalibration();
                }
                catch (TobiiApiException) { }

                var hash = _calibrationStateManager.GetHashCode();
                var tcs = new TaskCompletionSource<object>();

                _dispatcher.BeginInvoke(() => AllCalibrationPointsFinished(this, new CompletionEventArgs<object>(tcs)));
                await tcs.Task;

                if (!_calibrationStateManager.VerifyHashCode(hash))
                {
                    _computing = false;
                    return;
                }

                // Guest calibrations and recalibrations also wait for a completion screen, and the
                // hash is checked again after it.
                if (_calibrationParameter.CalibrationType == CalibrationType.GuestCalibration
                    || _calibrationParameter.CalibrationType == CalibrationType.Recalibration)
                {
                    tcs = new TaskCompletionSource<object>();
                    _dispatcher.BeginInvoke(() => ShowCalibrationCompleted(this, new CompletionEventArgs<object>(tcs)));
                    await tcs.Task;

                    if (!_calibrationStateManager.VerifyHashCode(hash))
                    {
                        _computing = false;
                        return;
                    }
                }

                switch (_calibrationParameter.CalibrationType)
                {
                    case CalibrationType.GuestCalibration:
                        _statisticsRecorder.Record("calibration.guestcalibration.done");
                        break;
                    case CalibrationType.NewProfile:
                        _statisticsRecorder.Record("calibration.newcalibration.done");
                        break;
                    case CalibrationType.Recalibration:
                        _statisticsRecorder.Record("calibration.recalibration.done");
                        break;
                }

                ResolveCalibrationCompleted();
            }
            else if (pointCount > 1)
            {
                this.LogInfo("Compute and set calibration: not the last state, waiting for animation to complete");
                await Task.Delay(700);
                ProceedToNextState();
            }
            else if (pointCount == 1)
            {
                this.LogInfo("Compute and set calibration: not the last state, finalize the only point");
                // FinalizeFirstPoint is async void and not awaited, so _computing is cleared
                // before its animation wait ends.
                FinalizeFirstPoint();
            }

            _computing = false;
            this.LogInfo("Compute and set calibration: done");
        }

        /// <summary>
        /// Errors from removing the point are ignored; the calibrating dot is still released so
        /// another point can be tried.
        /// </summary>
        private void RemoveCalibrationPoint(Vector2 point)
        {
            this.LogInfo("Removing calibration point.");
            try
            {
                _tracker.RemoveCalibrationPoint(point.ToTobiiVector2());
            }
            catch (TobiiApiException) { }
            this.LogInfo("Removing calibration point finished.");

            if (_calibrationStateManager.IsCalibrating)
            {
                _calibrationStateManager.StopCalibratingDot();
            }

        }

        /// <summary>
        /// Returns false only for NO_ERROR. Any other code returns true and aborts the session
        /// unless it is already aborted, so repeated errors give a single abort.
        /// </summary>
        private bool HandledError(tobii_error_t errorcode)
        {
            if (errorcode == tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                return false;
            }

            this.LogWarning(string.Format(CultureInfo.InvariantCulture, "Trying to handle error with code: {0}", errorcode));

            if (!_calibrationStateManager.Aborted)
            {
                AbortCalibration(errorcode);
            }
            return true;
        }

        /// <summary>
        /// Marks the state manager aborted, detaches gaze and stops the tracker while ignoring its
        /// errors, then tells the view to reset and reports the result.
        /// </summary>
        private void AbortCalibration(tobii_error_t errorcode)
        {
            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Abort calibration because of error: {0}", errorcode));

            ShowWelcomeMessage = false;

            _calibrationStateManager.AbortCalibration();

            if (_tracker != null)
            {
                try
                {
                    _tracker.GazeData -= OnGazeData;
                    _tracker.StopTracking();
                    _tracker.StopCalibration();
                }
                catch (TobiiApiException) { }
            }

            var result = GetResult(null, errorcode);

            // The TaskCompletionSource here is not awaited, so the flow does not wait for the
            // reset handler.
            _dispatcher.BeginInvoke(() => ResetCalibration(this, new CompletionEventArgs<ResetReason, bool>(new TaskCompletionSource<bool>(), ResetReason.Error)));

            // Queued at Background priority on the application dispatcher, behind Normal-priority
            // work already waiting there.
            Application.Current.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => CalibrationCompleted(this, new CalibrationProcessEventArgs(null, result))));

        }

        /// <summary>
        /// Connection failures and timeouts map to ConnectionError. Other non-zero codes map to
        /// CalibrationError, except COULD_NOT_COMPUTE_CALIBRATION, which falls through with
        /// NO_ERROR. Those two give AllPointsFailed for a null calibration and Success otherwise,
        /// so an abort with COULD_NOT_COMPUTE_CALIBRATION reports AllPointsFailed.
        /// </summary>
        private static CalibrationResult GetResult(byte[] calibration, tobii_error_t errorCode)
        {
            if (EyeTrackerConnectionFailed(errorCode))
            {
                return CalibrationResult.ConnectionError;
            }

            if (EyeTrackerCalibrationFailed(errorCode))
            {
                return CalibrationResult.CalibrationError;
            }

            return calibration == null ? CalibrationResult.AllPointsFailed : CalibrationResult.Success;
        }

        private async void SafeDisposeOfTracker()
        {
            if (_tracker != null)
            {
                // Polls every 700 ms so the tracker is not disposed while
                // ComputeAndSetCalibrationAsync still uses it. Because the method is async void,
                // Stop and Deactivate return before disposal happens.
                while (_computing)
                {
                    await Task.Delay(700);
                }
                // Stop and Deactivate may both have waited here: only the first disposes.
                _tracker?.Dispose();
                _tracker = null;
            }
        }

        private static bool EyeTrackerCalibrationFailed(tobii_error_t errorCode)
        {
            return errorCode != tobii_error_t.TOBII_ERROR_NO_ERROR
                && errorCode != tobii_error_t.TOBII_ERROR_COULD_NOT_COMPUTE_CALIBRATION;
        }

        private static bool EyeTrackerConnectionFailed(tobii_error_t errorCode)
        {
            return errorCode == tobii_error_t.TOBII_ERROR_CONNECTION_FAILED
                || errorCode == tobii_error_t.TOBII_ERROR_TIMED_OUT;
        }

        /// <summary>
        /// Start and end times of one session, used only for the duration statistic.
        /// </summary>
        private class CalibrationStatisticsDataHolder
        {
            public DateTime? CalibrationStarted;
            public DateTime? CalibrationCompleted;

            /// <summary>
            /// Whole milliseconds between start and completion, e.g. 12.3456 s gives "12345"; an
            /// empty string if either time is missing.
            /// </summary>
            public string GetCalibrationDuration()
            {
                if (CalibrationStarted.HasValue && CalibrationCompleted.HasValue)
                {
                    return ((int)(CalibrationCompleted.Value - CalibrationStarted.Value).TotalMilliseconds)
                        .ToString(CultureInfo.InvariantCulture);
                }
                return "";
            }
        }
    }
}
