/*
 * Runs an eye-positioning step: it connects to an eye tracker on a background task, turns each
 * gaze sample into bound eye positions, size, tilt, colors and a hint message, and reports the
 * outcome through Completed. Start connects, except for QuickCalibration, which completes at once.
 * Tracker gaze callbacks are posted through the invoker to ProcessGazeData, while Stop, Cancel,
 * MoveForward and errors dispose the tracker under _lock and reset the calculator. ProcessGazeData
 * keeps an accepted status and replaces it only after a new status has lasted a set number of
 * frames. Under ClosedIfValidEyePosition the gaze callback also measures user presence and can
 * raise MoveForwardEvent.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.Common.Presentation;
using Tobii.EyeX.Configuration.Common.Statistics;
using Tobii.EyeX.Configuration.Common.StreamEngine;
using Tobii.EyeX.Configuration.ConfigurationFlows;
using Tobii.EyeX.Configuration.EyePositioning;
using Tobii.StreamEngine;

namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    public class EyesPositioningViewModel : PropertyChangedBase, IStep
    {
        /// <summary>
        /// Raised by ProcessGazeData on the invoker after the calculator has taken the sample and
        /// the bound properties are refreshed, so handlers see the updated positions.
        /// </summary>
        public event EventHandler<tobii_gaze_data_t> GazeData;

        /// <summary>
        /// Frames needed before CannotTrackBothEyes replaces an accepted Valid status; counted by
        /// TryChangeMessageHint.
        /// </summary>
        private const int MaxCountOfInvalidGazeDataFrom3To1 = 45;
        /// <summary>
        /// Frames needed before CannotTrackBothEyes replaces an accepted move hint; counted
        /// directly in ProcessGazeData.
        /// </summary>
        private const int MaxCountOfInvalidGazeDataFrom2To1 = 45;
        /// <summary>
        /// Frames needed before a move hint replaces an accepted Valid status. It is lower than the
        /// other two limits, so a move hint replaces Valid sooner than losing the eyes does.
        /// </summary>
        private const int MaxCountOfInvalidGazeDataFrom2To3 = 10;

        /// <summary>
        /// Used both as the ValidTrackBoxSize fraction (0.8 by 0.8) and as the last argument to the
        /// calculator's Init.
        /// </summary>
        private const double ValidTrackBoxXYPlaneInPercent = 0.8;
        /// <summary>
        /// Passed with CloseEdgeInPercent to the calculator's Init, alongside the track box depths.
        /// </summary>
        private const double FarEdgeInPercent = 0.15;
        private const double CloseEdgeInPercent = 0.1;
        /// <summary>
        /// Guards creation and disposal of _connectedEyeTracker, so the background connect task and
        /// Stop never work on the tracker at the same time.
        /// </summary>
        private readonly object _lock = new object();

        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly IInvoker _invoker;
        private readonly IStatisticsRecorder _statisticsRecorder;
        private readonly IEyesPositioningParametersCalculator _eyesPositioningParametersCalculator;

        private IConnectedEyeTracker _connectedEyeTracker;
        /// <summary>
        /// Volatile because it is written on the connect task and read by DisposeEyeTracker on
        /// other threads. It is true only after StartTracking has returned, so StopTracking is
        /// called only on a tracker that started.
        /// </summary>
        private volatile bool _started;
        private Point? _leftEyePosition;
        private Point? _rightEyePosition;
        private int _eyeSize;
        private int _eyeAngle;
        private string _messageHint;
        private bool _canMoveForward;
        private Color _leftEyeColor;
        private Color _rightEyeColor;
        private SolidColorBrush _backgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#606060"));
        private Size _validTrackBoxSize;
        /// <summary>
        /// The status whose hint is currently accepted; each new status is compared with it to
        /// decide how many frames the new one must last. SetCountOfInvalidDataToZero resets it to
        /// CannotTrackBothEyes.
        /// </summary>
        private EyesPositionStatus _prevEyesPositionStatus;
        private EyeTrackerUrl _eyeTrackerUrl;
        private CalibrationProfileListItem _profile;
        /// <summary>
        /// Consecutive frames seen for a status that has not yet replaced the accepted one. It
        /// returns to zero when a status is accepted or a Valid frame arrives.
        /// </summary>
        private int _countOfInvalidGazeData;
        /// <summary>
        /// Lets HandleError raise Completed with ConnectionError at most once per connection
        /// attempt; ConnectAndStartTracking clears it.
        /// </summary>
        private bool _errorHandled;
        /// <summary>
        /// Set when the 3 second delayed hint for CannotTrackBothEyes is scheduled, so later frames
        /// of that status do not schedule it again.
        /// </summary>
        private bool _cannotTrackBothEyesTextIsRun;
        /// <summary>
        /// Each pair of source and token is replaced whenever delayed hints are scheduled.
        /// Cancelling the current sources on a Valid or move frame stops pending hints from
        /// overwriting the new message.
        /// </summary>
        private CancellationTokenSource _cannotTrackBothEyesTextCancellationTokeSource;
        private CancellationToken _cannotTrackBothEyesTextCancellationToken;
        private CancellationTokenSource _cannotTrackBothEyesText2CancellationTokeSource;
        private CancellationToken _cannotTrackBothEyesText2CancellationToken;

        public event EventHandler Activated;

        /// <summary>
        /// Reports Aborted from Cancel, Success from MoveForward or from a QuickCalibration Start,
        /// and ConnectionError from HandleError.
        /// </summary>
        public event EventHandler<CalibrationResult> Completed;

        /// <summary>
        /// Raised from the tracker's gaze callback, not through the invoker, and at most once per
        /// instance.
        /// </summary>
        public event EventHandler MoveForwardEvent;

        public EyesPositioningViewModel(IConnectedEyeTrackerFactory connectedEyeTrackerFactory, IInvoker invoker, IStatisticsRecorder statisticsRecorder, IEyesPositioningParametersCalculator eyesPositioningParametersCalculator)
        {
            if (invoker == null)
            {
                throw new ArgumentNullException("invoker");
            }
            if (eyesPositioningParametersCalculator == null)
            {
                throw new ArgumentNullException("eyesPositioningParametersCalculator");
            }

            LeftEyePosition = null;
            RightEyePosition = null;

            _started = false;
            _connectedEyeTracker = null;
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
            _invoker = invoker;
            _statisticsRecorder = statisticsRecorder;
            _eyesPositioningParametersCalculator = eyesPositioningParametersCalculator;

            // Sets the accepted status to CannotTrackBothEyes at the start. The first move hint is
            // therefore shown at once, and the first frames with no eyes go to the delayed-hint
            // branch.
            SetCountOfInvalidDataToZero();

            CanMoveForward = false;

            ValidTrackBoxSize = new Size(ValidTrackBoxXYPlaneInPercent, ValidTrackBoxXYPlaneInPercent);

            // Created here so ProcessGazeData can cancel them on the first Valid or move frame,
            // before any delayed hint has been scheduled.
            _cannotTrackBothEyesTextCancellationTokeSource = new CancellationTokenSource();
            _cannotTrackBothEyesTextCancellationToken = _cannotTrackBothEyesTextCancellationTokeSource.Token;

            _cannotTrackBothEyesText2CancellationTokeSource = new CancellationTokenSource();
            _cannotTrackBothEyesText2CancellationToken = _cannotTrackBothEyesText2CancellationTokeSource.Token;

            CancelCommand = new Command(_ => { Cancel(); }, _ => true);
        }

        /// <summary>
        /// ClosableByUser keeps CanMoveForward true and makes IsAlwaysClosable true.
        /// ClosedIfValidEyePosition ties CanMoveForward to an accepted Valid status and enables the
        /// automatic MoveForwardEvent.
        /// </summary>
        public EyePositioningCloseStrategy EyePositioningCloseStrategy { get; set; }

        public Size ValidTrackBoxSize
        {
            get { return _validTrackBoxSize; }
            private set
            {
                _validTrackBoxSize = value;
                NotifyPropertyChanged(() => ValidTrackBoxSize);
            }
        }

        public bool CanMoveForward
        {
            get { return _canMoveForward; }
            private set
            {
                _canMoveForward = value;
                NotifyPropertyChanged(() => CanMoveForward);
            }
        }

        public FlowNavigator Navigator { get; set; }

        public bool IsAlwaysClosable
        {
            get { return EyePositioningCloseStrategy == EyePositioningCloseStrategy.ClosableByUser; }
        }

        public CalibrationType CalibrationType { get; set; }

        public ICommand CancelCommand { get; private set; }

        public bool ShowWelcomeMessage
        {
            get
            {
                return CalibrationType == CalibrationType.NewProfile;
            }
        }

        public int EyeSize
        {
            get { return _eyeSize; }
            private set
            {
                _eyeSize = value;
                NotifyPropertyChanged(() => EyeSize);
            }
        }

        public int EyeAngle
        {
            get { return _eyeAngle; }
            private set
            {
                _eyeAngle = value;
                NotifyPropertyChanged(() => EyeAngle);
            }
        }

        public Color LeftEyeColor
        {
            get { return _leftEyeColor; }
            private set
            {
                _leftEyeColor = value;
                NotifyPropertyChanged(() => LeftEyeColor);
            }
        }

        public Color RightEyeColor
        {
            get { return _rightEyeColor; }
            private set
            {
                _rightEyeColor = value;
                NotifyPropertyChanged(() => RightEyeColor);
            }
        }

        public Point? LeftEyePosition
        {
            get { return _leftEyePosition; }
            private set
            {
                _leftEyePosition = value;
                NotifyPropertyChanged(() => LeftEyePosition);
            }
        }

        public string MessageHint
        {
            get { return _messageHint; }
            private set
            {
                // Skips notification when the text is unchanged, as happens on each Valid frame
                // that sets the empty hint again.
                if (_messageHint == value)
                {
                    return;
                }

                _messageHint = value;
                NotifyPropertyChanged(() => MessageHint);
            }
        }

        public Point? RightEyePosition
        {
            get { return _rightEyePosition; }
            private set
            {
                _rightEyePosition = value;
                NotifyPropertyChanged(() => RightEyePosition);
            }
        }

        public CalibrationProfileListItem Profile
        {
            get
            {
                return _profile;
            }

            set
            {
                _profile = value;
                NotifyPropertyChanged(() => Profile);
            }
        }

        public SolidColorBrush BackgroundBrush
        {
            get
            {
                return _backgroundBrush;
            }

            set
            {
                _backgroundBrush = value;
                NotifyPropertyChanged(() => BackgroundBrush);
            }
        }

        /// <summary>
        /// Refresh is posted so bound properties are read on the invoker; Activated is raised
        /// directly on the caller's thread.
        /// </summary>
        public void Activate()
        {
            this.LogInfo("EyesPositioningViewModel: Activate");
            _invoker.BeginInvoke(Refresh);
            if (Activated != null)
            {
                Activated(this, EventArgs.Empty);
            }
        }

        public void Cancel()
        {
            this.LogInfo("EyesPositioningViewModel: Cancel");

            // Stop runs before Completed, so the tracker is already torn down when handlers take
            // over.
            Stop();

            if (Completed != null)
            {
                Completed(this, CalibrationResult.Aborted);
            }
        }

        public void MoveForward()
        {
            this.LogInfo("EyesPositioningViewModel: Move forward");

            Stop();

            if (Completed != null)
            {
                Completed(this, CalibrationResult.Success);
            }
        }

        public void Start(EyeTrackerUrl eyeTrackerUrl, CalibrationProfileListItem profile)
        {
            // QuickCalibration skips positioning: Completed reports Success before the argument
            // checks, so null arguments pass in this case and no tracker is opened.
            if (CalibrationType == CalibrationType.QuickCalibration)
            {
                if (Completed != null)
                {
                    Completed(this, CalibrationResult.Success);
                }
                return;
            }

            this.LogInfo("EyesPositioningViewModel: Start");

            if (eyeTrackerUrl == null)
            {
                throw new ArgumentNullException("eyeTrackerUrl");
            }
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            _eyeTrackerUrl = eyeTrackerUrl;
            Profile = profile;

            // Returns before the connection exists; a failure shows up later as Completed with
            // ConnectionError.
            ConnectAndStartTracking();
        }

        /// <summary>
        /// Can be called repeatedly and from any thread: with no tracker, DisposeEyeTracker does
        /// nothing and only the calculator reset is posted.
        /// </summary>
        public void Stop()
        {
            this.LogInfo(string.Format(CultureInfo.CurrentCulture, "{0}: Stop", "EyesPositioningViewModel"));

            lock (_lock)
            {
                DisposeEyeTracker();
            }

            ResetEyePositioningParameters();
        }

        public void HandleGamePadEvent(string gamePadEvent)
        {
            // The constructor accepts a null recorder; events are then dropped.
            if (_statisticsRecorder == null)
            {
                return;
            }

            _statisticsRecorder.Record(gamePadEvent);
        }

        private void ConnectAndStartTracking()
        {
            Task.Run(() =>
            {
                this.LogInfo("EyesPositioningViewModel: Start task to connect to tracker");

                // Disposes any tracker left from an earlier Start. It also posts a calculator
                // reset before this attempt posts the Init with real track box depths.
                Stop();

                // The lock makes a Stop during setup wait for it and then dispose the new tracker.
                lock (_lock)
                {
                    try
                    {
                        // Cleared on each attempt so the first error of this connection gets
                        // reported.
                        _errorHandled = false;
                        _connectedEyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(_eyeTrackerUrl);
                        InitEyesPositioningParametersCalculator();
                        _connectedEyeTracker.GazeData += ConnectedEyeTrackerOnGazeData;
                        _connectedEyeTracker.ConnectedEyeTrackerError += ConnectedEyeTrackerOnConnectedEyeTrackerError;
                        // If StartTracking throws, _started stays false and the tracker stays
                        // assigned; the Stop inside HandleError then disposes it without calling
                        // StopTracking.
                        _connectedEyeTracker.StartTracking();

                        _started = true;
                        this.LogInfo("EyesPositioningViewModel: Eye tracker is connected");
                    }
                    catch (TobiiApiException ex)
                    {
                        this.LogError("EyesPositioningViewModel: failed to start.", ex);
                        HandleError();
                    }
                }
            });
        }

        private void ResetEyePositioningParameters()
        {
            // Marshalled to the invoker because it sets bound properties. The calculator is
            // re-initialised with zero values, Refresh pushes its values to the view, and the
            // status counter and CanMoveForward return to their starting values.
            _invoker.BeginInvoke(() =>
            {
                _eyesPositioningParametersCalculator.Init(0, 0, 0, 0, 0);
                Refresh();
                SetCountOfInvalidDataToZero();
                CanMoveForward = false;
            });
        }

        /// <summary>
        /// Called only when a status is accepted, not on every frame, so CanMoveForward follows the
        /// hint being shown. Any other strategy value gives false.
        /// </summary>
        private void UpdateCanMoveForward(EyesPositionStatus eyePositionStatus)
        {
            // ClosableByUser allows moving on in any state. ClosedIfValidEyePosition allows it
            // only while the accepted status is Valid.
            CanMoveForward = EyePositioningCloseStrategy == EyePositioningCloseStrategy.ClosableByUser ||
                (EyePositioningCloseStrategy == EyePositioningCloseStrategy.ClosedIfValidEyePosition && eyePositionStatus == EyesPositionStatus.Valid);
        }

        private void SetCountOfInvalidDataToZero()
        {
            _countOfInvalidGazeData = 0;
            _prevEyesPositionStatus = EyesPositionStatus.CannotTrackBothEyes;
        }

        /// <summary>
        /// Callers hold _lock. Handlers are removed before Dispose so no further callbacks reach
        /// this object, and the field is nulled so a second call does nothing. A failed
        /// StopTracking is logged and disposal still goes ahead.
        /// </summary>
        private void DisposeEyeTracker()
        {
            if (_connectedEyeTracker != null)
            {
                if (_started)
                {
                    try
                    {
                        _connectedEyeTracker.StopTracking();
                    }
                    catch (TobiiApiException ex)
                    {
                        this.LogError(string.Format(CultureInfo.CurrentCulture, "{0}: failed to stop", "EyesPositioningViewModel"), ex);
                    }
                }

                _started = false;
                _connectedEyeTracker.ConnectedEyeTrackerError -= ConnectedEyeTrackerOnConnectedEyeTrackerError;
                _connectedEyeTracker.GazeData -= ConnectedEyeTrackerOnGazeData;
                _connectedEyeTracker.Dispose();
                _connectedEyeTracker = null;
            }
        }

        /// <summary>
        /// Returns the immediate hint for a status. For CannotTrackBothEyes it returns an empty
        /// hint and schedules follow-up hints after 2 and 5 seconds. Fresh sources replace the
        /// fields on each call, and ProcessGazeData cancels whichever pair is current.
        /// </summary>
        private string EyesPositionStatusToString(EyesPositionStatus status)
        {
            switch (status)
            {
                case EyesPositionStatus.CannotTrackBothEyes:

                    _cannotTrackBothEyesTextCancellationTokeSource = new CancellationTokenSource();
                    _cannotTrackBothEyesTextCancellationToken = _cannotTrackBothEyesTextCancellationTokeSource.Token;
                    // ContinueWith runs whether the delay finished or was cancelled, so the token
                    // is checked before the hint is posted through the invoker.
                    Task.Delay(2000, _cannotTrackBothEyesTextCancellationToken).ContinueWith(_ =>
                    {
                        if(_cannotTrackBothEyesTextCancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        _invoker.BeginInvoke(() =>
                        {
                            MessageHint = LanguageResources.EyesPositioning_FullScreenMessage_CanNotTrackBothEyes;
                        });
                    });

                    _cannotTrackBothEyesText2CancellationTokeSource = new CancellationTokenSource();
                    _cannotTrackBothEyesText2CancellationToken = _cannotTrackBothEyesText2CancellationTokeSource.Token;
                    Task.Delay(5000, _cannotTrackBothEyesText2CancellationToken).ContinueWith(_ =>
                    {
                        if (_cannotTrackBothEyesText2CancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        _invoker.BeginInvoke(() =>
                        {
                            MessageHint = LanguageResources.EyesPositioning_FullScreenMessage_CanNotTrackBothEyes2;
                        });
                    });

                    return string.Empty;
                case EyesPositionStatus.MoveCloser:
                    return LanguageResources.EyesPositioning_FullScreenMessage_MoveCloser;
                case EyesPositionStatus.LeanBack:
                    return LanguageResources.EyesPositioning_FullScreenMessage_LeanBack;
                case EyesPositionStatus.MoveRight:
                    return LanguageResources.EyesPositioning_FullScreenMessage_MoveRight;
                case EyesPositionStatus.MoveLeft:
                    return LanguageResources.EyesPositioning_FullScreenMessage_MoveLeft;
                case EyesPositionStatus.MoveDown:
                    return LanguageResources.EyesPositioning_FullScreenMessage_MoveDown;
                case EyesPositionStatus.MoveUp:
                    return LanguageResources.EyesPositioning_FullScreenMessage_MoveUp;
                case EyesPositionStatus.Valid:
                    return string.Empty;
                default:
                    // An unlisted status throws, so a new enum value needs a case here and in
                    // ProcessGazeData.
                    throw new NotImplementedException(string.Format(CultureInfo.CurrentCulture, "Can not covert {0}.{1} to string.", nameof(EyesPositionStatus), status));
            }
        }

        /// <summary>
        /// Runs inside _lock on the connect task. The track box is read there; only the calculator
        /// Init is posted, with the z depths of the front and back lower-left corners and the three
        /// fractions.
        /// </summary>
        private void InitEyesPositioningParametersCalculator()
        {
            var trackBox = _connectedEyeTracker.GetTrackBox();
            _invoker.BeginInvoke(() =>
            {
                _eyesPositioningParametersCalculator.Init(trackBox.front_lower_left_xyz.z, trackBox.back_lower_left_xyz.z, FarEdgeInPercent, CloseEdgeInPercent, ValidTrackBoxXYPlaneInPercent);
            });
        }

        /// <summary>
        /// Copies the calculator's current values into the bound properties. The tilt is recomputed
        /// only when both eyes have a position; otherwise the last angle stays.
        /// </summary>
        private void Refresh()
        {
            EyeSize = _eyesPositioningParametersCalculator.EyeSize;
            LeftEyePosition = _eyesPositioningParametersCalculator.LeftEyePosition;
            RightEyePosition = _eyesPositioningParametersCalculator.RightEyePosition;

            if (LeftEyePosition != null && RightEyePosition != null)
            {
                var deltaX = RightEyePosition.Value.X - LeftEyePosition.Value.X;
                var angle = Math.Atan2(RightEyePosition.Value.Y - LeftEyePosition.Value.Y, deltaX);
                // Example: left (0,0) and right (100,10) give atan2(10,100) ≈ 0.0997 rad ≈ 5.71
                // degrees, which scales by 0.67 to about 3.83 and rounds to 4.
                EyeAngle = Convert.ToInt32(angle * (180 / Math.PI) * 0.67);
            }

            LeftEyeColor = EyePositioningUtils.EyeSizeToEyeColor(LeftEyePosition, EyeSize);
            RightEyeColor = EyePositioningUtils.EyeSizeToEyeColor(RightEyePosition, EyeSize);
        }

        /// <summary>
        /// Posted so Stop and the Completed handlers run on the invoker. _errorHandled keeps a
        /// startup failure and a later tracker error from reporting ConnectionError twice.
        /// </summary>
        private void HandleError()
        {
            _invoker.BeginInvoke(() =>
            {
                Stop();

                if (_errorHandled == false)
                {
                    _errorHandled = true;
                    if (Completed != null)
                    {
                        Completed(this, CalibrationResult.ConnectionError);
                    }
                }
            });
        }
       
        /// <summary>
        /// Logs the tracker's result code and message, then ends the step just as a failed startup
        /// does.
        /// </summary>
        private void ConnectedEyeTrackerOnConnectedEyeTrackerError(object sender, EyeTrackerErrorEventArgs eyeTrackerErrorEventArgs)
        {
            this.LogError(string.Format(CultureInfo.CurrentCulture, "EyesPositioningViewModel: ConnectedEyeTrackerError, ErrorCode - {0}, Message - {1}",
                eyeTrackerErrorEventArgs.ResultCode, eyeTrackerErrorEventArgs.Message));
            HandleError();
        }

        /// <summary>
        /// Runs on the thread the tracker raises GazeData on. The sample is posted to
        /// ProcessGazeData for the view, while the timing checks for automatic moving on run here
        /// directly.
        /// </summary>
        private void ConnectedEyeTrackerOnGazeData(object sender, tobii_gaze_data_t gazeData)
        {           
            _invoker.BeginInvoke(() => ProcessGazeData(gazeData));
            if (EyePositioningCloseStrategy == EyePositioningCloseStrategy.ClosedIfValidEyePosition)
            {
                // Converts the microsecond system timestamp to milliseconds: 12,345,678 µs becomes
                // 12,345 ms.
                var currentTimeStampMs = gazeData.timestamp_system_us / 1000;

                // Zero means not yet set, so the first sample's time becomes the start. Stop does
                // not reset it, so the warm-up counts from the first sample this instance
                // receives.
                if (_startTime == 0)
                {
                    _startTime = currentTimeStampMs;
                }

                // No automatic move during the first InitialTime after that sample. For example,
                // with a start of 10,000 ms, samples before 16,000 ms return here.
                if (currentTimeStampMs - _startTime < InitialTime)
                {
                    return;
                }

                // CanMoveForward is set on the invoker and read here on the gaze thread; the flag
                // makes the event fire at most once.
                if (GetAcumulatedPresenceTimeInMs(gazeData, currentTimeStampMs) > PresenceTime && !_triggeredTryToMoveForward && CanMoveForward)
                {
                    MoveForwardEvent?.Invoke(this, EventArgs.Empty);
                    _triggeredTryToMoveForward = true;
                }
            }
        }

        /// <summary>
        /// Measures continuous presence, where a sample counts as present if either eye's gaze
        /// origin is valid. Presence ends only after invalid samples span more than AbsenceOffset.
        /// Example: a valid sample at 1000 ms starts presence. An invalid one at 2000 ms records
        /// the gap and returns 1000; another at 2400 ms (gap 400) returns 1400; one at 2600 ms (gap
        /// 600) ends presence and returns 0.
        /// </summary>
        private long GetAcumulatedPresenceTimeInMs(tobii_gaze_data_t gazeData, long time)
        {
            if (gazeData.left.gaze_origin_validity == tobii_validity_t.TOBII_VALIDITY_VALID || gazeData.right.gaze_origin_validity == tobii_validity_t.TOBII_VALIDITY_VALID)
            {
                // A valid sample clears a pending gap, so a short dropout does not restart the
                // count.
                _noGazeTimeStamp = 0;
                if (!_presence)
                {
                    _gazeTimeStamp = time;
                    _presence = true;
                }
            }
            else if (_presence)
            {
                if (_noGazeTimeStamp == 0)
                {
                    _noGazeTimeStamp = time;
                }
                else if (time - _noGazeTimeStamp > AbsenceOffset)
                {
                    _presence = false;
                }
            }

            if (_presence)
            {
                return time - _gazeTimeStamp;
            }

            return 0;
        }

        /// <summary>
        /// Runs on the invoker. After the calculator and view are updated, the switch decides
        /// whether the new status replaces the accepted one. Valid is taken at once. A move hint is
        /// taken at once, unless Valid is showing; then it needs 10 frames. CannotTrackBothEyes
        /// needs 45 frames after Valid or a move hint.
        /// </summary>
        private void ProcessGazeData(tobii_gaze_data_t gazeData)
        {
            _eyesPositioningParametersCalculator.ReceiveGazeData(gazeData);
            Refresh();
            GazeData?.Invoke(this, gazeData);

            EyesPositionStatus eyesPositionStatus = _eyesPositioningParametersCalculator.Status;

            switch (eyesPositionStatus)
            {
                case EyesPositionStatus.Valid:
                    // Valid is accepted immediately: pending no-eyes hints are cancelled and the
                    // frame count restarts.
                    _cannotTrackBothEyesTextCancellationTokeSource.Cancel();
                    _cannotTrackBothEyesText2CancellationTokeSource.Cancel();
                    _prevEyesPositionStatus = EyesPositionStatus.Valid;
                    _countOfInvalidGazeData = 0;
                    UpdateCanMoveForward(eyesPositionStatus);
                    MessageHint = EyesPositionStatusToString(eyesPositionStatus);

                    break;
                case EyesPositionStatus.MoveCloser:
                case EyesPositionStatus.LeanBack:
                case EyesPositionStatus.MoveRight:
                case EyesPositionStatus.MoveLeft:
                case EyesPositionStatus.MoveDown:
                case EyesPositionStatus.MoveUp:

                    _cannotTrackBothEyesTextCancellationTokeSource.Cancel();
                    _cannotTrackBothEyesText2CancellationTokeSource.Cancel();
                    // From Valid, a move hint must last MaxCountOfInvalidGazeDataFrom2To3 frames;
                    // from any other accepted status it replaces the hint at once.
                    if (_prevEyesPositionStatus == EyesPositionStatus.Valid)
                    {
                        TryChangeMessageHint(eyesPositionStatus, MaxCountOfInvalidGazeDataFrom2To3);
                    }
                    else
                    {
                        _countOfInvalidGazeData = 0;
                        _prevEyesPositionStatus = eyesPositionStatus;
                        UpdateCanMoveForward(eyesPositionStatus);
                        MessageHint = EyesPositionStatusToString(eyesPositionStatus);
                    }

                    break;
                case EyesPositionStatus.CannotTrackBothEyes:

                    // While Valid is accepted, move frames and no-eyes frames share one counter,
                    // and each frame is checked against the limit for its own status.
                    if (_prevEyesPositionStatus == EyesPositionStatus.Valid)
                    {
                        TryChangeMessageHint(eyesPositionStatus, MaxCountOfInvalidGazeDataFrom3To1);
                    }
                    else if (_prevEyesPositionStatus != EyesPositionStatus.CannotTrackBothEyes)
                    {
                        // Example: with a move hint accepted, the 45th no-eyes frame in a row
                        // raises the count from 44 to 45 and accepts CannotTrackBothEyes. A move
                        // frame in between resets the count to 0 through the move-hint branch.
                        _countOfInvalidGazeData++;
                        if (_countOfInvalidGazeData >= MaxCountOfInvalidGazeDataFrom2To1)
                        {
                            _countOfInvalidGazeData = 0;
                            _prevEyesPositionStatus = eyesPositionStatus;
                            UpdateCanMoveForward(eyesPositionStatus);
                            MessageHint = EyesPositionStatusToString(eyesPositionStatus);
                        }
                    }
                    else if (!_cannotTrackBothEyesTextIsRun)
                    {
                        _cannotTrackBothEyesTextIsRun = true;
                        _cannotTrackBothEyesTextCancellationTokeSource = new CancellationTokenSource();
                        _cannotTrackBothEyesTextCancellationToken = _cannotTrackBothEyesTextCancellationTokeSource.Token;
                        Task.Delay(3000, _cannotTrackBothEyesTextCancellationToken).ContinueWith(_ =>
                        {
                            if (_cannotTrackBothEyesTextCancellationToken.IsCancellationRequested)
                            {
                                return;
                            }
                            // Marshalled through the invoker, like the delayed hints in
                            // EyesPositionStatusToString.
                            _invoker.BeginInvoke(() => MessageHint = EyesPositionStatusToString(eyesPositionStatus));
                        });
                    }

                    break;
                default:
                    throw new NotImplementedException();

            }
        }

        /// <summary>
        /// Counts frames toward replacing an accepted Valid status. The first frame sets the count
        /// to 1, and each later frame adds one; the status is accepted when the count reaches the
        /// limit. With a limit of 10, that is the 10th frame after the last Valid one.
        /// </summary>
        private void TryChangeMessageHint(EyesPositionStatus eyesPositionStatus, int maxCountOfInvalidGazeData)
        {
            if (_countOfInvalidGazeData == 0)
            {
                _countOfInvalidGazeData = 1;
            }
            else
            {
                _countOfInvalidGazeData++;
                if (_countOfInvalidGazeData >= maxCountOfInvalidGazeData)
                {
                    // The counter is reset, so a later threshold counts from zero.
                    _countOfInvalidGazeData = 0;
                    _prevEyesPositionStatus = eyesPositionStatus;
                    UpdateCanMoveForward(eyesPositionStatus);
                    MessageHint = EyesPositionStatusToString(eyesPositionStatus);
                }
            }
        }

        /// <summary>
        /// Millisecond time at which the current presence period began.
        /// </summary>
        private long _gazeTimeStamp;
        /// <summary>
        /// Time of the first invalid sample in the current gap, or 0 when there is no gap.
        /// </summary>
        private long _noGazeTimeStamp;
        /// <summary>
        /// Time of the first gaze sample in milliseconds, or 0 until one arrives.
        /// </summary>
        private long _startTime;
        private bool _presence;
        /// <summary>
        /// Warm-up after the first sample during which MoveForwardEvent is not raised.
        /// </summary>
        private const long InitialTime = 6000;
        /// <summary>
        /// Continuous presence needed before MoveForwardEvent is raised.
        /// </summary>
        private const long PresenceTime = 3000;
        /// <summary>
        /// Longest run of invalid samples that still counts as present.
        /// </summary>
        private const long AbsenceOffset = 500;
        /// <summary>
        /// Set once MoveForwardEvent has been raised; it is never cleared.
        /// </summary>
        private bool _triggeredTryToMoveForward;
    }
}
