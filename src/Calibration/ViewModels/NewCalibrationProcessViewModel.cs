/*
 * Runs an eye-tracker calibration session for a view. It creates a connected tracker and uses each
 * gaze sample to decide which on-screen calibration target the user is looking at. It adds tracker
 * calibration data for that target and computes the calibration once every point of a state is
 * done. The view is driven through events queued on the dispatcher, and many of them carry a
 * TaskCompletionSource that the view completes to resume the flow, usually after an animation.
 * Progress, focus and abort state live in the CalibrationStateManager, and after an await most
 * steps check its hash and return when VerifyHashCode rejects the saved value.
 * InitCalibrationProcess must run first; Stop and Deactivate dispose the tracker, and disposal
 * waits while a compute is in progress.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Common.Timing;
using Tobii.EyeX.Common.Utils;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Calibration.PopCalibration;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Extensions;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common.StreamEngine;
using Tobii.EyeX.Configuration.Common.Statistics;
using Tobii.EyeX.Configuration.ConfigurationFlows;
using Tobii.EyeX.Configuration.Extensions;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    /// <summary>
    /// Serves as both the calibration view model and a configuration-flow step. Pause and Resume do
    /// nothing; Activate only raises Activated; Deactivate and Stop release the tracker.
    /// </summary>
    internal class NewCalibrationProcessViewModel : PropertyChangedBase, ICalibrationProcessViewModel, IStep
    {
        public event EventHandler Activated = delegate { };
        /// <summary>
        /// Each event starts with an empty delegate, so it can be invoked without a null check.
        /// Most events that carry CompletionEventArgs hold the awaiting flow until the handler
        /// completes the contained task.
        /// </summary>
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

        /// <summary>
        /// Tells the ResetCalibration handler the cause: AbortCalibration sends Error and
        /// OnBadCalibration sends BadCalibration.
        /// </summary>
        public enum ResetReason
        {
            Error,
            BadCalibration
        }

        /// <summary>
        /// Scales half the smallest on-screen spacing between targets into the capture radius. Two
        /// targets 1536 units apart give 1536 / 2 * 0.45 = 345.6.
        /// </summary>
        private const double RadiusSizeModifier = 0.45;

        private readonly IInvoker _dispatcher;
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly IStatisticsRecorder _statisticsRecorder;
        /// <summary>
        /// Re-armed on every valid gaze sample while not in the single-point state, so
        /// OnGazeTimeout runs only after the gaze stops arriving.
        /// </summary>
        private readonly ThrottledInvoker _gazeLeft = new ThrottledInvoker(250);
        /// <summary>
        /// Armed only for QuickCalibration, at start and on every valid gaze sample; when it fires,
        /// OnUserLeft reports an aborted calibration.
        /// </summary>
        private readonly ThrottledInvoker _userLeft = new ThrottledInvoker(8000);
        private readonly CalibrationAssessor _calibrationAssessor;
        /// <summary>
        /// StartCalibrationAsync stamps the start and the final state stamps the completion, so the
        /// recorded duration covers the whole session.
        /// </summary>
        private readonly CalibrationStatisticsDataHolder _statisticsData = new CalibrationStatisticsDataHolder();

        /// <summary>
        /// Replaced by InitCalibrationStateManager on every init and on every bad calibration, so
        /// continuations still waiting on the old instance fail their hash check.
        /// </summary>
        private CalibrationStateManager _calibrationStateManager;
        /// <summary>
        /// Created once in InitCalibrationProcess and set back to null only by
        /// SafeDisposeOfTracker.
        /// </summary>
        private IConnectedEyeTracker _tracker;
        /// <summary>
        /// Points of the current state. Their Calibrated flags decide which targets GetClosestIndex
        /// can pick and when a state is complete.
        /// </summary>
        private CalibrationPoint[] _calibrationPoints;
        private CalibrationParameters _calibrationParameter;
        private Point? _stimuliPosition;
        private double _targetSmallStimuliSize;
        /// <summary>
        /// Read when the tracker is created. ShouldImproveCalibration dereferences it, so the
        /// tracker must exist before TryStartCalibration runs.
        /// </summary>
        private DeviceInfo _deviceInfo;

        private readonly IConfigurationProvider _configurationProvider;

        /// <summary>
        /// Smooths the normalized head distance that feeds ProximityModifier, so the capture radius
        /// does not jump from sample to sample.
        /// </summary>
        private readonly ExponentialSmoothingFilter _proximityFilter = new ExponentialSmoothingFilter();
        private bool _computing;

        public NewCalibrationProcessViewModel(IInvoker dispatcher, CalibrationType calibrationType,
            IStatisticsRecorder statisticsRecorder, ITimestamper timestamper,
            IConnectedEyeTrackerFactory connectedEyeTrackerFactory,
            IConfigurationProvider configurationProvider)
        {
            _dispatcher = dispatcher;
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
            _statisticsRecorder = statisticsRecorder;
            CalibrationType = calibrationType;

            // Only a new profile shows the welcome text; any abort or bad calibration later turns
            // it off.
            ShowWelcomeMessage = CalibrationType == CalibrationType.NewProfile;

            _calibrationAssessor = new CalibrationAssessor(timestamper);

            // Keeps the capture radius at its base size until proximity data arrives.
            ProximityModifier = 1;

            _configurationProvider = configurationProvider;
        }

        public CalibrationType CalibrationType { get; private set; }

        public Vector2 GazePosition { get; private set; }
        public Vector2 ScreenBounds { get; set; }

        public bool IsIntegrationTypeBuiltInBase
        {
            // Looks up the mounting of the default tracker URL on every read; nothing is cached.
            get { return _configurationProvider.GetEyeTrackerMounting(_configurationProvider.GetDefaultEyeTrackerUrl()).IsBuiltInBase(); }
        }

        public Point? StimuliPosition
        {
            get { return _stimuliPosition; }
            set { Set(ref _stimuliPosition, value, "StimuliPosition"); }
        }

        public double TargetSmallStimuliSize
        {
            get { return _targetSmallStimuliSize; }
            set { Set(ref _targetSmallStimuliSize, value, "TargetSmallStimuliSize"); }
        }

        public bool ShowWelcomeMessage { get; private set; }
        public double ZoneRadiusInDiu { get; private set; }
        public double ProximityModifier { get; private set; }

        /// <summary>
        /// Starts a session. The steps are: build a fresh state manager, publish its points,
        /// connect the tracker on the first call only, hide the cursor, record device statistics
        /// off the UI thread, then start calibrating without waiting. Because the method is async
        /// void, a TobiiApiException is routed to HandledError; any other exception is not caught
        /// here.
        /// </summary>
        public async void InitCalibrationProcess(CalibrationParameters calibrationParameters)
        {
            _calibrationParameter = calibrationParameters;

            // Must come before publishing the points, because
            // SetCalibrationPointsAndUpdateZoneRadius reads the state manager's current stage.
            InitCalibrationStateManager();

            SetCalibrationPointsAndUpdateZoneRadius(_calibrationStateManager.GetCalibrationPoints());

            try
            {
                // A later init reuses the connected tracker and its gaze and error subscriptions,
                // so handlers are not added twice.
                if (_tracker == null)
                {
                    _tracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(calibrationParameters.TrackerUri);
                    _deviceInfo = _tracker.GetDeviceInfo();
                    _tracker.GazeData += OnGazeData;
                    _tracker.ConnectedEyeTrackerError += OnEyeTrackerConnectionError;
                    _tracker.StartTracking();
                }

                // Hides the pointer for the whole session; Stop and ResolveCalibrationCompleted
                // set it back to an arrow.
                Mouse.OverrideCursor = Cursors.None;

                // Reads the device info again on a worker thread and records four statistics. The
                // await keeps StartCalibrationAsync from starting until they are recorded.
                await Task.Run(() =>
                {
                    var deviceInfo = _tracker.GetDeviceInfo();
                    // When the firmware version is null, both version statistics are recorded as
                    // empty strings.
                    _statisticsRecorder.Record("calibration.info.firmware.version", deviceInfo.FirmwareVersion != null ? deviceInfo.FirmwareVersion.ToFirmwareVersion() : "");
                    _statisticsRecorder.Record("calibration.info.eyexcontrollercore.version", deviceInfo.FirmwareVersion != null ? deviceInfo.FirmwareVersion.ToEyeXControllerVersion() : "");
                    _statisticsRecorder.Record("calibration.info.eyetracker.generation", deviceInfo.Generation);
                    _statisticsRecorder.Record("calibration.info.eyetracker.model", deviceInfo.Model);
                });

                // StartCalibrationAsync runs without being awaited; it handles its own tracker
                // errors.
                StartCalibrationAsync().Forget();

                // Arms the quick-calibration user-left timer right away, so an absent user is also
                // caught when no gaze ever arrives.
                if (CalibrationType == CalibrationType.QuickCalibration)
                {
                    _userLeft.Reset();
                    _userLeft.Trigger(OnUserLeft);
                }
            }
            catch (TobiiApiException e)
            {
                // Covers failures while creating, starting or querying the tracker; HandledError
                // aborts the session once.
                HandledError(e.ResultCode);
            }
        }

        private void OnEyeTrackerConnectionError(object sender, EyeTrackerErrorEventArgs e)
        {
            // Logs the error code and message with invariant formatting before the shared error
            // handling.
            this.LogWarning(string.Format(CultureInfo.InvariantCulture, "NewCalibrationProcess Connection Error - {0} with message: {1}", e.ResultCode, e.Message));
            HandledError(e.ResultCode);
        }

        private void InitCalibrationStateManager()
        {
            // The first argument is true for guest and quick calibrations. The points are
            // converted from the parameters into new CalibrationPoint objects, so each init starts
            // with no point marked as calibrated.
            _calibrationStateManager = new CalibrationStateManager(CalibrationType == CalibrationType.GuestCalibration || CalibrationType == CalibrationType.QuickCalibration, _calibrationParameter.GetCalibrationPoints().Select(p => new CalibrationPoint(p.ToVector2())).ToArray());
            // Clears any abort recorded earlier, so HandledError can abort this new session again.
            _calibrationStateManager.ResetAbortedState();
        }

        public void Stop()
        {
            // The cursor is restored through the dispatcher queue; the tracker shutdown below does
            // not wait for it.
            _dispatcher.BeginInvoke(() =>
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            });

            try
            {
                if (_tracker != null)
                {
                    // Unsubscribes from gaze first, so no sample reaches the state manager while
                    // tracking and calibration stop.
                    _tracker.GazeData -= OnGazeData;
                    _tracker?.StopTracking();
                    _tracker?.StopCalibration();
                }
            }
            catch (TobiiApiException ex)
            {
                HandledError(ex.ResultCode);
            }

            // Runs even after a tracker error; disposal still waits for any running compute.
            SafeDisposeOfTracker();
        }

        public void Resume() { }

        public void Pause() { }

        public void Activate()
        {
            Activated?.Invoke(this, null);
        }

        public void Deactivate()
        {
            // Releases the tracker without stopping tracking or calibration first, unlike Stop.
            SafeDisposeOfTracker();
        }

        private void FirstPointVisible()
        {
            // Advances only out of the init state. A later call made after a reset or an extra
            // connection callback therefore does nothing.
            if (_calibrationStateManager.IsInInitState)
            {
                ProceedToNextState();
            }
        }

        private async void ResetAnimationCompleted()
        {
            try
            {
                // Restarts calibration on the tracker with the same sequence as a first start:
                // stop, start, clear and, if needed, reload the previous data.
                _tracker.StopCalibration();

                if (!TryStartCalibration())
                {
                    return;
                }

                var tcs = new TaskCompletionSource<object>();


                // Waits until the view completes the task to say the connection step is shown,
                // then shows the first point.
                _dispatcher.BeginInvoke(() => { ConnectionCompleted.Invoke(this, new CompletionEventArgs<object>(tcs)); });


                await tcs.Task;

                FirstPointVisible();
            }
            catch (TobiiApiException ex)
            {
                HandledError(ex.ResultCode);
            }
        }

        private async void OnBadCalibration(object sender, EventArgs e)
        {
            try
            {
                this.LogInfo("Bad calibration event fired.");
                // Unsubscribes before anything else so a repeated bad-calibration event is not
                // handled twice; ProceedToNextState subscribes again when it leaves the
                // single-point state.
                _calibrationAssessor.RestartCalibration -= OnBadCalibration;
                // The new state manager changes the hash, so continuations still waiting from the
                // failed attempt return early.
                InitCalibrationStateManager();
                ShowWelcomeMessage = false;
                var tcs = new TaskCompletionSource<bool>();
                // The view completes the task once its reset presentation is done.
                _dispatcher.BeginInvoke(() => ResetCalibration.Invoke(this, new CompletionEventArgs<ResetReason, bool>(tcs, ResetReason.BadCalibration)));
                await tcs.Task;

                // With QuickCalibration, on the first bad try (NumberOfBadTries == 1), calibration
                // is restarted and completed at once as Success with whatever calibration the
                // tracker then returns, with no new points. On any other try, or for any other
                // type, the points are run again.
                if (_calibrationAssessor.NumberOfBadTries == 1 && CalibrationType == CalibrationType.QuickCalibration)
                {
                    _tracker.StopCalibration();

                    if (!TryStartCalibration())
                    {
                        return;
                    }

                    // Read after TryStartCalibration, so this is the cleared data, or the previous
                    // profile data for a recalibration.
                    var calibration = _tracker.GetCalibration();

                    _dispatcher.BeginInvoke(() => CalibrationCompleted.Invoke(this, new CalibrationProcessEventArgs(calibration, CalibrationResult.Success)));
                }
                else
                {
                    // Not awaited: this is async void and handles its own tracker errors.
                    ResetAnimationCompleted();
                }
            }
            catch (TobiiApiException ex)
            {
                HandledError(ex.ResultCode);
            }
        }

        private void ProceedToNextState()
        {
            // Evaluation and the bad-calibration subscription start only when leaving the
            // single-point state. From then on the assessor can trigger OnBadCalibration during
            // the multi-point stage.
            if (_calibrationStateManager.IsInSinglePointCalibration)
            {
                _calibrationAssessor.StartEvaluation();
                _calibrationAssessor.RestartCalibration += OnBadCalibration;
            }

            // When Proceed reports no further state, the current points stay published.
            if (!_calibrationStateManager.Proceed())
            {
                return;
            }

            // Publishes the new state's points and, for a multi-point state, recomputes the
            // capture radius.
            SetCalibrationPointsAndUpdateZoneRadius(_calibrationStateManager.GetCalibrationPoints());
        }

        private async void FinalizeFirstPoint()
        {
            // Waits for the view to finish showing the first point before the dot is released and
            // the flow moves to the next state.
            var tcs = new TaskCompletionSource<object>();
            _dispatcher.BeginInvoke(() => FirstPointCalibrationCompleted.Invoke(this, new CompletionEventArgs<object>(tcs)));
            await tcs.Task;

            _calibrationStateManager.StopCalibratingDot();
            ProceedToNextState();
        }

        public void ResolveCalibrationCompleted()
        {
            try
            {
                this.LogInfo("ResolveCalibrationCompleted");
                _dispatcher.BeginInvoke(() => Mouse.OverrideCursor = Cursors.Arrow);

                // The calibration is passed to GetResult with ApiResult.Ok, so only a null
                // calibration turns the result into AllPointsFailed.
                var calibration = _tracker.GetCalibration();
                var result = GetResult(calibration, ApiResult.Ok);

                // The event is queued on the dispatcher with the calibration data for the
                // listener.
                _dispatcher.BeginInvoke(() => CalibrationCompleted.Invoke(this, new CalibrationProcessEventArgs(calibration, result)));
            }
            catch (TobiiApiException e)
            {
                HandledError(e.ResultCode);
            }
        }

        /// <summary>
        /// Returns the smallest pixel distance between any two targets after scaling by
        /// ScreenBounds. Example: with bounds 1920x1080, the points (0.1,0.1) and (0.9,0.1) become
        /// (192,108) and (1728,108), giving 1536. With fewer than two points the result stays
        /// double.MaxValue.
        /// </summary>
        private double ClosestDistance(CalibrationPoint[] calibrationPoints)
        {
            double closestDistance = double.MaxValue;

            foreach (CalibrationPoint point in calibrationPoints)
            {
                Vector2 pos = point.Point;
                pos *= ScreenBounds;

                foreach (CalibrationPoint closePoint in calibrationPoints)
                {
                    // Skips comparing a point with itself, which would always give zero.
                    if (point == closePoint) continue;

                    Vector2 otherPos = closePoint.Point;
                    otherPos *= ScreenBounds;

                    double distance = (pos - otherPos).Length();
                    if (distance < closestDistance)
                    {
                        closestDistance = distance;
                    }
                }
            }

            return closestDistance;
        }

        private void OnGazeData(object sender, GazeData e)
        {
            // Samples are ignored until the state manager reports it is ready, for example before
            // the tracker connects or while a transition animation runs.
            if (!_calibrationStateManager.IsReadyToCalibrate)
            {
                return;
            }

            // Only use left because our screen is too small to be able to move horizontally.
            if (e.Left.GazeOriginValidity == Validity.Valid && e.Left.GazeOriginInTrackBoxNormalized.Z < 0)
            {
                // Z is negative here and is flipped and capped at 1. With a smoothed value of 0.45
                // the modifier is 1 + 2 / 0.9 * 0.45 = 2, and at the cap it reaches about 3.22,
                // widening the capture radius.
                float normalizedDistance = Math.Min(-e.Left.GazeOriginInTrackBoxNormalized.Z, 1);
                _proximityFilter.AddNewGazePoint(0, new Vector2(normalizedDistance, 0), 0.6);
                ProximityModifier = 1 + 2 / 0.9 * _proximityFilter.Current.X;
            }
            else if (e.Left.GazeOriginValidity == Validity.Valid && e.Left.GazeOriginInTrackBoxNormalized.Z > 0)
            {
                // A positive Z resets the modifier straight to 1 without going through the filter,
                // and the filter keeps its old value.
                ProximityModifier = 1;
            }

            // A zero vector means "no gaze": any sample that ends up exactly at (0,0) is dropped
            // below.
            Vector2 gazePosition = Vector2.Zero;
            switch (_calibrationParameter.TrackedEyes)
            {
                case TrackedEyes.Both:
                    Vector2 positionLeft = e.Left.GazePointValidity == Validity.Valid ? e.Left.GazePointOnDisplayNormalized.ToVector2() : Vector2.Zero;
                    Vector2 positionRight = e.Right.GazePointValidity == Validity.Valid ? e.Right.GazePointOnDisplayNormalized.ToVector2() : Vector2.Zero;
                    // Both eyes valid: the midpoint is used, so (0.4,0.5) and (0.6,0.5) give
                    // (0.5,0.5). If only one eye is valid, that eye is used alone.
                    if (positionLeft != Vector2.Zero && positionRight != Vector2.Zero)
                    {
                        gazePosition = new Vector2((positionLeft.X + positionRight.X) / 2, (positionLeft.Y + positionRight.Y) / 2);
                    }
                    else if (positionLeft != Vector2.Zero)
                    {
                        gazePosition = positionLeft;
                    }
                    else if (positionRight != Vector2.Zero)
                    {
                        gazePosition = positionRight;
                    }
                    break;
                case TrackedEyes.LeftEyeOnly:
                    // Single-eye modes read the coordinates without a validity check; only an
                    // exact zero result is dropped.
                    gazePosition = e.Left.GazePointOnDisplayNormalized.ToVector2();
                    break;
                case TrackedEyes.RightEyeOnly:
                    gazePosition = e.Right.GazePointOnDisplayNormalized.ToVector2();
                    break;
            }

            if (gazePosition == Vector2.Zero)
            {
                return;
            }

            // Every valid sample pushes the quick-calibration user-left timeout back.
            if (CalibrationType == CalibrationType.QuickCalibration)
            {
                _userLeft.Reset();
                _userLeft.Trigger(OnUserLeft);
            }

            _calibrationAssessor.ReceivedValidGazeData();

            // Converts from normalized display coordinates to the same units as ScreenBounds;
            // (0.5,0.5) on 1920x1080 becomes (960,540).
            gazePosition *= ScreenBounds;
            GazePosition = gazePosition;

            // In multi-point states focus follows the gaze. In the single-point state target 0 is
            // used as soon as no point is being calibrated, wherever the user looks.
            if (!_calibrationStateManager.IsInSinglePointCalibration)
            {
                DetermineFocusedCalibrationTarget(gazePosition, e.TimestampSystemUs / 1000d);
            }
            else if (_calibrationStateManager.IsInSinglePointCalibration && !_calibrationStateManager.IsCalibrating)
            {
                UseFirstCalibrationTarget();
            }
        }

        /// <summary>
        /// Picks the nearest uncalibrated target inside the capture radius and updates focus. It
        /// starts calibrating only when the focused target differs from the one last calibrated and
        /// no calibration is already running.
        /// </summary>
        private void DetermineFocusedCalibrationTarget(Vector2 gazePosition, double timestamp)
        {
            // Reset the gaze timer when we get some gaze.
            _gazeLeft.Reset();
            _gazeLeft.Trigger(OnGazeTimeout);

            // Returns -1 when no uncalibrated target is within the radius; focus is then left as
            // it is.
            int closestIndex = GetClosestIndex(gazePosition);
            ResolveFocusedCalibrationPoint(closestIndex, timestamp);

            if (_calibrationStateManager.CalibrationPointIndex != _calibrationStateManager.FocusedIndex && _calibrationStateManager.FocusedIndex > -1)
            {
                _calibrationAssessor.ChangedFocus();

                if (!_calibrationStateManager.IsCalibrating)
                {
                    // Fire-and-forget: CalibratePointAsync handles its own tracker errors and
                    // checks the state after each await.
                    CalibratePointAsync().Forget();
                }
            }
        }

        private void OnUserLeft()
        {
            this.LogInfo("User left during calibration, will abort the calibration now.");
            // Reports Aborted with no calibration data; the session is not stopped here.
            _dispatcher.BeginInvoke(() => CalibrationCompleted.Invoke(this, new CalibrationProcessEventArgs(null, CalibrationResult.Aborted)));
        }

        private void UseFirstCalibrationTarget()
        {
            // Index 0 is the only target in the single-point state; the timestamp is passed as 0.
            _calibrationStateManager.SetFocusedPoint(0, 0);
            _dispatcher.BeginInvoke(() => CalibrationPointGainedFocus(this, 0));
            CalibratePointAsync().Forget();
        }

        /// <summary>
        /// Keeps focus stable. The same index only refreshes the timestamp. A new index takes over
        /// when no target was focused or when the state manager allows a change at this timestamp;
        /// otherwise the old focus stays.
        /// </summary>
        private void ResolveFocusedCalibrationPoint(int newClosestIndex, double timestamp)
        {
            int currentFocusedIndex = _calibrationStateManager.FocusedIndex;

            // Remain same state.
            if (currentFocusedIndex == newClosestIndex)
            {
                // Also covers -1 staying -1, so the state manager is refreshed even when nothing
                // is focused.
                _calibrationStateManager.SetFocusedPoint(currentFocusedIndex, timestamp);
                return;
            }

            // Discards similar state and sets a new one.
            if (newClosestIndex > -1)
            {
                // Allow change, or start the calibration by using unfocused new index.
                if (_calibrationStateManager.WouldItBeSuitableToChange(timestamp) || currentFocusedIndex == -1)
                {
                    // Lost focus if focus has been gained before and the target was not calibrated yet
                    if (currentFocusedIndex > -1 && !_calibrationPoints[currentFocusedIndex].Calibrated)
                    {
                        // Lost focus is announced only for targets not yet calibrated; a finished
                        // target is popped through its own event instead.
                        this.LogInfo("Lost focus: " + currentFocusedIndex);
                        _dispatcher.BeginInvoke(() => CalibrationPointLostFocus(this, currentFocusedIndex));
                    }

                    // Switch id.
                    _calibrationStateManager.SetFocusedPoint(newClosestIndex, timestamp);

                    // Gain focus if new index not yet calibrated
                    if (newClosestIndex > -1 && !_calibrationPoints[newClosestIndex].Calibrated)
                    {
                        // The same rule applies on gaining focus, so calibrated targets never
                        // light up again.
                        this.LogInfo("Gained focus: " + newClosestIndex);
                        _dispatcher.BeginInvoke(() => CalibrationPointGainedFocus(this, newClosestIndex));
                    }
                }
            }
        }

        /// <summary>
        /// Stores the points and sets the capture radius. It then raises CalibrationPointsSet and,
        /// once the view completes the task, ends the transition animation and frees a dot that was
        /// still marked as calibrating. An empty array leaves everything unchanged.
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
                // In the single-point state the radius covers the whole screen, so any gaze
                // position is within reach of the target.
                ZoneRadiusInDiu = Math.Max(ScreenBounds.X, ScreenBounds.Y);
            }
            else
            {
                double closestDistance = ClosestDistance(_calibrationPoints);

                // Multi-point radius, for example 1536 / 2 * 0.45 = 345.6, which keeps
                // neighbouring capture zones from overlapping.
                ZoneRadiusInDiu = closestDistance / 2 * RadiusSizeModifier;

                // Only multi-point states mark a transition animation, which
                // TransitionAnimationFinished clears after the view responds.
                _calibrationStateManager.TransitionAnimationInitiated();
            }

            // Taken before the await; if a reset replaced the state manager meanwhile, the steps
            // after the await are skipped.
            int hash = _calibrationStateManager.GetHashCode();
            CalibrationPoints points = new CalibrationPoints(_calibrationPoints.Select(i => i.Point).ToArray());
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
            CompletionEventArgs<CalibrationPoints> args = new CompletionEventArgs<CalibrationPoints>(tcs, points);

            _dispatcher.BeginInvoke(() => CalibrationPointsSet(this, args));

            await tcs.Task;

            if (!_calibrationStateManager.VerifyHashCode(hash))
            {
                return;
            }

            _calibrationStateManager.TransitionAnimationFinished();

            if (_calibrationStateManager.IsCalibrating)
            {
                _calibrationStateManager.StopCalibratingDot();
            }
        }

        /// <summary>
        /// Linear search over the uncalibrated targets. It keeps the closest one whose distance is
        /// below ZoneRadiusInDiu * ProximityModifier; with radius 345.6 and modifier 2, a target
        /// 500 units away still qualifies.
        /// </summary>
        private int GetClosestIndex(Vector2 gazePosition)
        {
            int closestIndex = -1;
            double closestdistance = double.MaxValue;

            for (int i = 0; i < _calibrationPoints.Length; i++)
            {
                // Calibrated targets cannot take focus again, so the user's gaze moves on to the
                // remaining ones.
                if (_calibrationPoints[i].Calibrated)
                {
                    continue;
                }

                Vector2 point = _calibrationPoints[i].Point;
                point *= ScreenBounds;

                double distance = (gazePosition - point).Length();
                if (distance < closestdistance && distance < ZoneRadiusInDiu * ProximityModifier)
                {
                    closestdistance = distance;
                    closestIndex = i;
                }
            }

            return closestIndex;
        }

        /// <summary>
        /// Runs when gaze stopped arriving: it tells the state manager the user is absent and
        /// announces lost focus on an uncalibrated target. An InvalidOperationException from this
        /// work is only logged.
        /// </summary>
        private void OnGazeTimeout()
        {
            try
            {
                int currentFocusedIndex = _calibrationStateManager.FocusedIndex;
                this.LogInfo("Gaze timeout occured reseting focused point " + currentFocusedIndex);
                // The focused index is read before this call, so the lost-focus event names the
                // target that was active.
                _calibrationStateManager.UserIsNotPresent();

                if (currentFocusedIndex > -1 && !_calibrationPoints[currentFocusedIndex].Calibrated)
                {
                    _dispatcher.BeginInvoke(() => CalibrationPointLostFocus(this, currentFocusedIndex));
                }
            }
            catch (InvalidOperationException e)
            {
                this.LogWarning(e.Message);
            }
        }

        /// <summary>
        /// Prepares the tracker: start calibration, clear it, and for a recalibration load the
        /// current profile's saved calibration. Without a profile or saved data it logs the reason
        /// and still returns true.
        /// </summary>
        private bool TryStartCalibration()
        {
            _tracker.StartCalibration();
            this.LogInfo("Start calibration complete.");

            _tracker.ClearCalibration();
            this.LogInfo("Cleared calibration.");

            // Seeding with previous data applies only to ReCalibration and to devices whose
            // generation is neither of the two excluded strings.
            if (ShouldImproveCalibration)
            {
                var currentProfileIdentifier = _configurationProvider.GetCurrentUserProfile();

                if (string.IsNullOrEmpty(currentProfileIdentifier))
                {
                    this.LogInfo("Can not improve current calibration as there is no current profile active");
                    return true;
                }

                var previousCalibration = _configurationProvider.GetCalibration(_calibrationParameter.TrackerUri, _configurationProvider.GetMonitorInstanceId(_calibrationParameter.TrackerUri), currentProfileIdentifier);
                // Handles both a missing stored calibration and one without data.
                if (previousCalibration?.Data == null)
                {
                    this.LogInfo("Can not improve current calibration as there is no calibration data for current profile");
                    return true;
                }

                _tracker.SetCalibration(previousCalibration.Data);
                this.LogInfo("Set previous calibration data.");
            }

            return true;
        }

        private bool ShouldImproveCalibration
        {
            get { return CalibrationType == CalibrationType.ReCalibration && _deviceInfo.Generation != "G5" && _deviceInfo.Generation != "IS3"; }
        }

        /// <summary>
        /// Records the start time, prepares the tracker, waits for the view to show the connection
        /// step, then shows the first point. The hash check drops the continuation if the state
        /// manager was replaced while waiting.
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

                // Captured before the await, after the tracker has been prepared.
                int currentHashCode = _calibrationStateManager.GetHashCode();

                var tcs = new TaskCompletionSource<object>();
                _dispatcher.BeginInvoke(() => ConnectionCompleted.Invoke(this, new CompletionEventArgs<object>(tcs)));
                await tcs.Task;

                if (!_calibrationStateManager.VerifyHashCode(currentHashCode))
                {
                    return;
                }

                FirstPointVisible();
            }
            catch (TobiiApiException ex)
            {
                HandledError(ex.ResultCode);
            }
        }

        /// <summary>
        /// Calibrates the focused target. It snapshots the state and index, waits 200 ms, adds the
        /// point on the tracker and then re-checks the state. It marks the target done unless focus
        /// moved, and computes once all points are calibrated. Tracker errors go to HandledError.
        /// </summary>
        private async Task CalibratePointAsync()
        {
            CalibrationStateManager.CalibrationState currentState = _calibrationStateManager.CurrentState;
            // FocusedIndex is read once, so a focus change during the awaits does not switch which
            // target is calibrated.
            int focusedPoint = _calibrationStateManager.FocusedIndex;
            CalibrationPoint calibrationTarget = _calibrationPoints[focusedPoint];

            // Marks a calibration as running, which stops DetermineFocusedCalibrationTarget and
            // OnGazeData from starting a second one.
            _calibrationStateManager.StartCalibrating(focusedPoint);

            // Raised directly on the calling thread, not through the dispatcher like the other
            // events.
            StimuliActivated(this, null);

            try
            {
                // Wait for saccade to end.
                await Task.Delay(200);
                this.LogInfo("Waited for saccade to end.");
                // A state change during the delay (reset, abort or next stage) drops this point
                // without touching the tracker.
                if (currentState != _calibrationStateManager.CurrentState)
                {
                    return;
                }

                // The next log line states the tracker has collected enough data for the point;
                // the state is checked again afterwards because that takes time.
                _tracker.AddCalibrationPoint(calibrationTarget.Point.ToPoint2D());
                this.LogInfo("Tracker collected enough data for index " + focusedPoint + ", evaluate result.");
                if (currentState != _calibrationStateManager.CurrentState)
                {
                    return;
                }

                // Data gathered while the gaze moved to another target is removed from the
                // tracker, and the target stays uncalibrated.
                if (_calibrationStateManager.FocusChangedDuringCalibration)
                {
                    this.LogInfo("Focus changed during calibration. Remove point data.");
                    RemoveCalibrationPoint(calibrationTarget.Point);
                    return;
                }

                this.LogInfo("Marking the index, " + focusedPoint + ", as calibrated.");
                // Set on the object taken from the array, so GetClosestIndex skips this target
                // from now on.
                calibrationTarget.Calibrated = true;
                _calibrationAssessor.SuccessfullyCalibratedADot();

                if (!_calibrationStateManager.IsInSinglePointCalibration)
                {
                    this.LogInfo("Calibration of point completed, pop the dot " + _calibrationStateManager.CalibrationPointIndex);

                    // The pop animation is awaited only when this was the last target, so the
                    // compute starts after the last dot is gone.
                    int hash = _calibrationStateManager.GetHashCode();

                    var tcs = new TaskCompletionSource<object>();
                    _dispatcher.BeginInvoke(() => CalibrationPointCalibrated(this, new CompletionEventArgs<int>(tcs, focusedPoint)));

                    if (_calibrationPoints.All(x => x.Calibrated))
                    {
                        await tcs.Task;

                        if (!_calibrationStateManager.VerifyHashCode(hash))
                        {
                            return;
                        }

                        if (currentState != _calibrationStateManager.CurrentState)
                        {
                            return;
                        }
                    }
                }

                // Calibration completed on all points?
                if (_calibrationPoints.All(x => x.Calibrated))
                {
                    // Awaited so tracker errors from the compute stay inside this try block.
                    await ComputeAndSetCalibrationAsync();
                }
                else
                {
                    // Re-enable dot.
                    _calibrationStateManager.StopCalibratingDot();
                    // StopCalibratingDot above frees the flow, so the next gaze sample can focus
                    // another target.
                    this.LogInfo("Points remaining before computing calibration: " + _calibrationPoints.Count(x => !x.Calibrated));
                }
            }
            catch (TobiiApiException ex)
            {
                HandledError(ex.ResultCode);
            }
        }

        /// <summary>
        /// Computes the calibration and then either finishes the session, moves to the next state,
        /// or finishes the single first point. The view events for computing are raised only for
        /// more than one point.
        /// </summary>
        private async Task ComputeAndSetCalibrationAsync()
        {
            // _computing keeps SafeDisposeOfTracker from disposing the tracker in the middle of a
            // compute. It is cleared on every exit path, the early returns included.
            _computing = true;

            this.LogInfo("Compute and set calibration: starting");

            // pointCount is the size of the current state: one for the first point, more for
            // multi-point states.
            int pointCount = _calibrationPoints.Length;
            if (pointCount > 1)
            {
                _dispatcher.BeginInvoke(() => ComputingCalibration(this, null));
            }

            try
            {
                this.LogInfo("Compute and set calibration: computed and set");
                _tracker.ComputeCalibration();
            }
            catch (TobiiApiException ex)
            {
                // For QuickCalibration a compute error is not handled and the flow goes on as if
                // it succeeded. For other types any non-Ok code aborts through HandledError and
                // the method returns.
                if (CalibrationType != CalibrationType.QuickCalibration && HandledError(ex.ResultCode))
                {
                    _computing = false;
                    return;
                }
            }

            if (pointCount >= 1)
            {
                _dispatcher.BeginInvoke(() => ComputingCalibrationCompleted(this, null));
            }

            this.LogInfo($"Compute and set calibration: checking the current state which is {_calibrationStateManager.CurrentState} which is {(_calibrationStateManager.IsCurrentStateTheLast ? "" : "not")} the last one");
          
            // Only the last state finishes the session; earlier states advance.
            if (_calibrationStateManager.IsCurrentStateTheLast)
            {
                // Marks completion before the awaits below, while the tracker calibration is
                // stopped and the view is told.
                _calibrationStateManager.SetCalibrationCompleted();

                this.LogInfo("Compute and set calibration: the last state, cleaning up things");

                _statisticsData.CalibrationCompleted = DateTime.UtcNow;
                _statisticsRecorder.Record("calibration.completed.duration", _statisticsData.GetCalibrationDuration());

                try
                {
                    // Errors from stopping are ignored, so the finished calibration can still be
                    // read and reported.
                    _tracker.StopCalibration();
                }
                catch (TobiiApiException)
                {
                }

                // One hash guards both view waits below; a reset during either one ends the
                // method.
                int hash = _calibrationStateManager.GetHashCode();

                var tcs = new TaskCompletionSource<object>();
                _dispatcher.BeginInvoke(() => AllCalibrationPointsFinished.Invoke(this, new CompletionEventArgs<object>(tcs)));
                await tcs.Task;
                if (!_calibrationStateManager.VerifyHashCode(hash))
                {
                    _computing = false;
                    return;
                }

                // Only guest and re-calibrations show the completion screen; a new profile goes
                // straight to the result.
                if (_calibrationParameter.CalibrationType == CalibrationType.GuestCalibration || _calibrationParameter.CalibrationType == CalibrationType.ReCalibration)
                {
                    tcs = new TaskCompletionSource<object>();
                    _dispatcher.BeginInvoke(() => ShowCalibrationCompleted.Invoke(this, new CompletionEventArgs<object>(tcs)));
                    await tcs.Task;
                    if (!_calibrationStateManager.VerifyHashCode(hash))
                    {
                        _computing = false;
                        return;
                    }
                }

                // One statistic per type; QuickCalibration records none here.
                if (_calibrationParameter.CalibrationType == CalibrationType.GuestCalibration)
                {
                    _statisticsRecorder.Record("calibration.guestcalibration.done");
                }
                else if (_calibrationParameter.CalibrationType == CalibrationType.NewProfile)
                {
                    _statisticsRecorder.Record("calibration.newcalibration.done");
                }
                else if (_calibrationParameter.CalibrationType == CalibrationType.ReCalibration)
                {
                    _statisticsRecorder.Record("calibration.recalibration.done");
                }

                // Reads the calibration from the tracker and raises CalibrationCompleted with its
                // result.
                ResolveCalibrationCompleted();
            }
            else if (pointCount > 1)
            {
                this.LogInfo("Compute and set calibration: not the last state, waiting for animation to complete");
                // Waits so the next state's points are not shown while the animation still runs.
                await Task.Delay(700); // Wait for the "glimmer" animation to finish before proceeding.
                ProceedToNextState();
            }
            else if (pointCount == 1)
            {
                this.LogInfo("Compute and set calibration: not the last state, finalize the only point");
                // Not awaited, so _computing is cleared before the view finishes the first-point
                // event.
                FinalizeFirstPoint();
            }

            _computing = false;

            this.LogInfo("Compute and set calibration: done");
        }

        /// <summary>
        /// Removes a point's data from the tracker, ignoring tracker errors, then frees the dot so
        /// the target can be focused and calibrated again.
        /// </summary>
        private void RemoveCalibrationPoint(Vector2 point)
        {
            this.LogInfo("Removing calibration point.");

            try
            {
                _tracker.RemoveCalibrationPoint(point.ToPoint2D());
            }
            catch (TobiiApiException)
            {
            }

            this.LogInfo("Removing calibration point finished.");

            if (_calibrationStateManager.IsCalibrating)
            {
                _calibrationStateManager.StopCalibratingDot();
            }
        }

        /// <summary>
        /// Returns false only for ApiResult.Ok; every other code counts as handled. The session is
        /// aborted just once, because later calls find Aborted already set.
        /// </summary>
        private bool HandledError(ApiResult errorcode)
        {
            if (errorcode == ApiResult.Ok)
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
        /// Marks the state manager aborted, stops gaze, tracking and calibration while ignoring
        /// tracker errors, then asks the view to reset and reports the result.
        /// </summary>
        private void AbortCalibration(ApiResult errorcode)
        {
            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Abort calibration because of error: {0}", errorcode));

            ShowWelcomeMessage = false;
            // Set first so HandledError will not abort a second time, and so any awaits in
            // progress return on their state checks.
            _calibrationStateManager.AbortCalibration();

            if (_tracker != null)
            {
                try
                {
                    _tracker.GazeData -= OnGazeData;
                    _tracker.StopTracking();
                    _tracker.StopCalibration();
                }
                catch (TobiiApiException)
                {
                }
            }

            // No calibration data: ConnectionLost gives ConnectionError, most codes give
            // CalibrationError, and ConnectionCalibrationInProgress falls through to
            // AllPointsFailed.
            var calibrationResult = GetResult(null, errorcode);

            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            // The TaskCompletionSource is not awaited here, so nothing waits for the view's reset.
            _dispatcher.BeginInvoke(() => ResetCalibration.Invoke(this, new CompletionEventArgs<ResetReason, bool>(tcs, ResetReason.Error)));
            // Queued at Background priority on the application dispatcher, so it runs after the
            // ResetCalibration call queued just before it.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => CalibrationCompleted.Invoke(this, new CalibrationProcessEventArgs(null, calibrationResult))));
        }

        /// <summary>
        /// Checks run in order: connection codes, then other failing codes, then missing data. With
        /// ApiResult.Ok only the calibration decides between AllPointsFailed and Success.
        /// </summary>
        private static CalibrationResult GetResult(byte[] calibration, ApiResult errorCode)
        {
            if (EyeTrackerConnectionFailed(errorCode))
            {
                return CalibrationResult.ConnectionError;
            }

            if (EyeTrackerCalibrationFailed(errorCode))
            {
                return CalibrationResult.CalibrationError;
            }

            if (calibration == null)
            {
                return CalibrationResult.AllPointsFailed;
            }

            return CalibrationResult.Success;
        }

        /// <summary>
        /// Async void, so callers go on at once while disposal may still be waiting.
        /// </summary>
        private async void SafeDisposeOfTracker()
        {
            if (_tracker != null)
            {
                // Wait for computing before we dispose.
                while (_computing)
                {
                    // Polls every 700 ms until ComputeAndSetCalibrationAsync clears _computing.
                    await Task.Delay(700);
                }

                // Stop and Deactivate may both have waited here: only the first disposes.
                _tracker?.Dispose();
                _tracker = null;
            }
        }

        private static bool EyeTrackerCalibrationFailed(ApiResult errorCode)
        {
            // Every non-Ok code except ConnectionCalibrationInProgress counts as a calibration
            // failure; connection codes are checked before this one.
            return errorCode != ApiResult.Ok && errorCode != ApiResult.ConnectionCalibrationInProgress;
        }

        private static bool EyeTrackerConnectionFailed(ApiResult errorCode)
        {
            // Only these two codes count as a lost connection.
            return errorCode == ApiResult.ConnectionLost || errorCode == ApiResult.ConnectionStateChanged;
        }

        /// <summary>
        /// Holds the start and end times of a session for the duration statistic.
        /// </summary>
        private class CalibrationStatisticsDataHolder
        {
            public DateTime? CalibrationStarted;
            public DateTime? CalibrationCompleted;

            public string GetCalibrationDuration()
            {
                // Duration in whole milliseconds as invariant text, for example 12345.9 ms becomes
                // "12345". If either time is missing the result is an empty string.
                if (CalibrationStarted.HasValue && CalibrationCompleted.HasValue)
                {
                    return ((int)(CalibrationCompleted.Value - CalibrationStarted.Value).TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
                }

                return "";
            }
        }
    }
}
