/*
 * Runs an eye-tracker calibration on a background thread. The thread connects to the tracker,
 * shows each point to the UI in turn, adds each point once the UI reports that its stimulus was
 * shown, then computes the calibration and reports the result. Callers start, stop, pause and
 * resume from another thread. A per-run cancellation token, a per-run manual-reset wait handle and
 * a shared pause event coordinate the caller and the thread. ActivateStimuli is raised on the loop
 * thread, while Completing and Completed are posted through the invoker. A finished run keeps the
 * tracker connected and in calibration mode, which lets StartRecalibration redo chosen points;
 * Stop or a failure releases the tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Tobii.Common.Logging;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common.Extensions;
using Tobii.EyeX.Configuration.Common.Statistics;
using Tobii.EyeX.Configuration.Common.StreamEngine;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.Calibration
{
    internal class CalibrationProcess
    {
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly IInvoker _invoker;
        private readonly IStatisticsRecorder _statisticsRecorder;
        /// <summary>
        /// Signaled means running. Pause resets it, and the loop blocks on it before each point and
        /// before computing. It starts signaled and every stop sets it, so a paused loop can still
        /// be joined.
        /// </summary>
        private readonly ManualResetEvent _pausedEvent;
        /// <summary>
        /// Makes the cancel check plus Reset of _waitHandler in the point loop atomic with the
        /// Cancel plus Set in StopCalibrationProcessLoop, so a later Reset can't undo the wake-up
        /// from a stop.
        /// </summary>
        private readonly object _lockObject = new object();
        /// <summary>
        /// Serializes connecting, tearing down and the _calibrating checks in the Start methods.
        /// </summary>
        private readonly object _calibrationLockObject = new object();
        private Thread _thread;
        /// <summary>
        /// Created unsignaled for each run and null between runs. ProcessActivatedStimuli sets it
        /// to release the loop after a point is shown, and a stop sets it to release a waiting
        /// loop.
        /// </summary>
        private ManualResetEvent _waitHandler;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// True from the tracker's StartCalibration until DisconnectAndStopCalibration. It stays
        /// true after a finished run, so until Stop is called StartCalibration refuses to run and
        /// StartRecalibration is allowed.
        /// </summary>
        private volatile bool _calibrating = false;
        private IConnectedEyeTracker _eyeTracker;
        /// <summary>
        /// Set by a tracker error or a not-connected result and cleared on each new connection;
        /// when set, StopCalibration is skipped on teardown.
        /// </summary>
        private volatile bool _disconnected;
        /// <summary>
        /// _numPoints is the total for this run and _currentPointNum is the 1-based number of the
        /// point last shown. Both are reset for each run, so a recalibration of 2 points reports
        /// 1/2 and then 2/2.
        /// </summary>
        private int _numPoints = 0;
        private int _currentPointNum = 0;
        private TrackedEyes _trackedEyes;

        /// <summary>
        /// Raised on the calibration thread, not through the invoker. A handler must eventually
        /// lead to ProcessActivatedStimuli, or the loop waits until a stop.
        /// </summary>
        public event EventHandler<CalibrationPointEventArgs> ActivateStimuli;
        public event EventHandler<CalibrationProcessEventArgs> Completed;
        public event EventHandler Completing;

        public TrackedEyes TrackedEyes
        {
            get { return _trackedEyes; }
            set { _trackedEyes = value; }
        }

        public CalibrationProcess(IConnectedEyeTrackerFactory connectedEyeTrackerFactory, IInvoker invoker, IStatisticsRecorder statisticsRecorder)
        {
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
            _invoker = invoker;
            _statisticsRecorder = statisticsRecorder;
            TrackedEyes = default(TrackedEyes);
            if (connectedEyeTrackerFactory == null)
            {
                throw new ArgumentNullException("connectedEyeTrackerFactory");
            }
            if (invoker == null)
            {
                throw new ArgumentNullException("invoker");
            }
            _pausedEvent = new ManualResetEvent(true);
        }

        public Point2D[] CalibrationPoints { get; private set; }

        /// <summary>
        /// Called once the UI has shown the current point, which lets the loop add that point.
        /// Between runs no handle exists and the call does nothing.
        /// </summary>
        public void ProcessActivatedStimuli()
        {
            if (_waitHandler != null)
            {
                _waitHandler.Set();
            }
        }

        public void StartCalibration(Uri eyeTrackerUrl, Point2D[] calibrationPoints)
        {
            this.LogInfo("CalibrationProcess: StartCalibrationProcessLoop calibration");
            if (calibrationPoints == null)
            {
                throw new ArgumentNullException("calibrationPoints");
            }
            // The earlier loop is joined before the lock is taken: while connecting or tearing
            // down it waits for this same lock.
            StopCalibrationProcessLoop();
            // _calibrating is true while a previous run still holds the tracker in calibration
            // mode, so a second StartCalibration without Stop throws.
            lock (_calibrationLockObject)
            {
                if (_calibrating)
                {
                    throw new InvalidOperationException("Can not start calibration of points when calibration is active");
                }
                StartCalibrationProcessLoop(eyeTrackerUrl, calibrationPoints, false);
            }
        }

        public void StartRecalibration(Uri eyeTrackerUrl, Point2D[] calibrationPoints)
        {
            this.LogInfo("CalibrationProcess: StartCalibrationProcessLoop recalibration");
            if (calibrationPoints == null)
            {
                throw new ArgumentNullException("calibrationPoints");
            }
            StopCalibrationProcessLoop();
            lock (_calibrationLockObject)
            {
                // Recalibration reuses the connection left by a finished run, so that run's
                // calibration must still be active.
                if (!_calibrating)
                {
                    throw new InvalidOperationException("Can not perform recalibration of points when no calibration is active");
                }
                StartCalibrationProcessLoop(eyeTrackerUrl, calibrationPoints, true);
            }
        }

        /// <summary>
        /// Ends the loop first, so the thread no longer uses the tracker, then stops calibration
        /// and disposes the tracker.
        /// </summary>
        public void Stop()
        {
            this.LogInfo("CalibrationProcess: Stop");
            StopCalibrationProcessLoop();
            DisconnectAndStopCalibration();
        }

        /// <summary>
        /// Takes effect only at the loop's next wait on the pause event; a point already shown
        /// still waits for its activation.
        /// </summary>
        public void Pause()
        {
            this.LogInfo("CalibrationProcess: Pause Calibration");
            PauseCalibrationProcessLoop();
        }

        public void Resume()
        {
            this.LogInfo("CalibrationProcess: Resume Calibration");
            ResumeCalibrationProcessLoop();
        }

        /// <summary>
        /// Drops the given points from the tracker's current calibration, so
        /// ActivateCalibrationPoints can collect them again.
        /// </summary>
        private void RemoveCalibrationPoints(IEnumerable<Point2D> calibrationPoints)
        {
            foreach (var calibrationPoint in calibrationPoints)
            {
                _eyeTracker.RemoveCalibrationPoint(calibrationPoint);
            }
        }

        private void StartCalibrationProcessLoop(Uri eyeTrackerUrl, Point2D[] calibrationPoints, bool recalibrate)
        {
            // The public callers have already stopped the loop; this repeat ensures a running
            // thread is never replaced without being joined.
            StopCalibrationProcessLoop();
            CalibrationPoints = calibrationPoints;
            _numPoints = CalibrationPoints.Count();
            _currentPointNum = 0;
            _cancellationTokenSource = new CancellationTokenSource();
            _waitHandler = new ManualResetEvent(false);
            // A background thread does not keep the process alive when the application exits.
            _thread = new Thread(() => CalibrationProcessLoop(eyeTrackerUrl, CalibrationPoints, _cancellationTokenSource.Token, recalibrate)) { IsBackground = true };
            _thread.Start();
        }

        private void ActivateCalibrationPoints(Point2D[] calibrationPoints, CancellationToken cancellationToken)
        {
            // Each point is dequeued once. A failed AddCalibrationPoint is only logged, and the
            // loop moves on to the next point.
            var queuedCalibrationPoints = new Queue<Point2D>(calibrationPoints);
            while (queuedCalibrationPoints.Count > 0)
            {
                lock (_lockObject)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    // Reset before the point is shown, so an activation meant for the previous
                    // point can't release this one.
                    _waitHandler.Reset();
                }
                _pausedEvent.WaitOne();
                var calibrationPoint = queuedCalibrationPoints.Dequeue();
                ++_currentPointNum;
                OnActivateStimuli(calibrationPoint, _currentPointNum, _numPoints);
                // A stop also sets this handle. The point just shown is then still passed to
                // AddCalibrationPoint, and the cancel is seen at the next pass.
                _waitHandler.WaitOne();
                try
                {
                    _eyeTracker.AddCalibrationPoint(calibrationPoint);
                }
                catch (TobiiApiException)
                {
                    this.LogInfo("Failed to add point " + calibrationPoint);
                }
            }
        }

        private void CalibrationProcessLoop(Uri eyeTrackerUrl, Point2D[] calibrationPoints, CancellationToken cancellationToken, bool recalibrate)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            try
            {
                // Recalibration keeps the existing connection and calibration session; only a
                // fresh calibration connects.
                if (recalibrate)
                {
                    RemoveCalibrationPoints(calibrationPoints);
                }
                else
                {
                    ConnectAndStartCalibration(eyeTrackerUrl);
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                _pausedEvent.WaitOne();
                ActivateCalibrationPoints(calibrationPoints, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                _pausedEvent.WaitOne();
                ComputeCalibration();
            }
            catch (Exception exception)
            {
                // Any failure ends the session: the tracker is released and Completed reports null
                // data. A TobiiApiException passes its result code on. Any other exception is
                // reported as INTERNAL, which GetResult turns into AllPointsFailed.
                this.LogInfo("CalibrationProcess: Failed calibration with exception" + exception);
                var tobiiApiException = exception as TobiiApiException;
                // Only a not-connected result marks the tracker as gone, so teardown skips
                // StopCalibration for it; other errors still stop calibration.
                _disconnected = tobiiApiException != null && tobiiApiException.ResultCode == ApiResult.STREAM_NOT_CONNECTED;
                DisconnectAndStopCalibration();
                _invoker.BeginInvoke(() => OnCompleted(null, tobiiApiException != null ? tobiiApiException.ResultCode : ApiResult.INTERNAL));
            }
        }

        private void ConnectAndStartCalibration(Uri eyeTrackerUrl)
        {
            lock (_calibrationLockObject)
            {
                _eyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(eyeTrackerUrl);
                // Cleared for the new connection; after this, any tracker error sets it.
                _disconnected = false;
                _eyeTracker.ConnectedEyeTrackerError += (sender, args) => _disconnected = true;

                try
                {
                    var deviceInfo = _eyeTracker.GetDeviceInfo();
                    // A null firmware version records empty strings under both version keys.
                    _statisticsRecorder.Record("calibration.info.firmware.version", deviceInfo.FirmwareVersion != null ? deviceInfo.FirmwareVersion.ToFirmwareVersion() : "");
                    _statisticsRecorder.Record("calibration.info.eyexcontrollercore.version", deviceInfo.FirmwareVersion != null ? deviceInfo.FirmwareVersion.ToEyeXControllerVersion() : "");
                    _statisticsRecorder.Record("calibration.info.eyetracker.generation", deviceInfo.Generation);
                    _statisticsRecorder.Record("calibration.info.eyetracker.model", deviceInfo.Model);
                }
                catch (Exception)
                {
                    // We want to record device information, but we do not want any exception to disturb the calibration, let's just ignore it.
                }

                // _calibrating is set only after StartCalibration returns, so if that call throws,
                // teardown doesn't send StopCalibration.
                _eyeTracker.StartCalibration();
                _calibrating = true;
            }
        }

        private void DisconnectAndStopCalibration()
        {
            lock (_calibrationLockObject)
            {
                if (_eyeTracker != null)
                {
                    // StopCalibration is sent only to a tracker that entered calibration and is
                    // still reachable; the tracker is disposed either way.
                    if (_calibrating && !_disconnected)
                    {
                        _eyeTracker.StopCalibration();
                    }
                    _eyeTracker.Dispose();
                    _eyeTracker = null;
                }
                // Cleared even when there is no tracker, so a later StartCalibration is allowed.
                _calibrating = false;
            }
        }

        private void ComputeCalibration()
        {
            this.LogInfo("CalibrationProcess: Computing calibration");
            // Completing is posted before the blocking compute, so its handlers can run while this
            // thread waits on the tracker.
            _invoker.BeginInvoke(OnCompleting);
            _eyeTracker.ComputeCalibration();
            byte[] calibrationData = _eyeTracker.GetCalibration();
            // The data is held in a local, so the posted callback carries this run's result.
            _invoker.BeginInvoke(() => OnCompleted(calibrationData, ApiResult.OK));
        }

        private void OnActivateStimuli(Point2D point, int currentPointNum, int totalPointNum)
        {
            var handler = ActivateStimuli;
            if (handler != null)
            {
                handler(this, new CalibrationPointEventArgs(point, currentPointNum, totalPointNum));
            }
        }

        private void OnCompleted(byte[] calibration, ApiResult errorCode)
        {
            // GetResult runs only when Completed has a subscriber.
            var handler = Completed;
            if (handler != null)
            {
                var result = GetResult(calibration, errorCode);
                handler(this, new CalibrationProcessEventArgs(calibration, result));
            }
        }

        private void OnCompleting()
        {
            var handler = Completing;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void StopCalibrationProcessLoop()
        {
            // Resumes first, so a paused loop can reach its cancellation checks. It then cancels
            // and sets the wait handle to wake a loop waiting on a point, and joins the thread.
            ResumeCalibrationProcessLoop();
            if (_thread != null)
            {
                lock (_lockObject)
                {
                    _cancellationTokenSource.Cancel();
                    _waitHandler.Set();
                }
                _thread.Join();
                _thread = null;
            }
            if (_waitHandler != null)
            {
                // Disposed only after the join, once the loop can no longer touch it.
                _waitHandler.Dispose();
                _waitHandler = null;
            }
        }

        private void ResumeCalibrationProcessLoop()
        {
            _pausedEvent.Set();
        }

        private void PauseCalibrationProcessLoop()
        {
            _pausedEvent.Reset();
        }

        /// <summary>
        /// The order of checks matters, because NOT_SUPPORTED would also pass the
        /// calibration-failed test. For example, STREAM_NOT_CONNECTED gives ConnectionError, and
        /// any non-OK code other than INTERNAL gives CalibrationError. INTERNAL with null data
        /// gives AllPointsFailed, and OK data with no uncalibrated points gives Success.
        /// </summary>
        private CalibrationResult GetResult(byte[] calibration, ApiResult errorCode)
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
            if (CalibrationHelper.GetUncalibratedPoints(calibration, CalibrationPoints).Any())
            {
                return CalibrationResult.OneOrMorePointsFailed;
            }
            return CalibrationResult.Success;
        }
        private static bool EyeTrackerCalibrationFailed(ApiResult errorCode)
        {
            // INTERNAL counts as neither failure, so it falls through to the data checks.
            return errorCode != ApiResult.OK && errorCode != ApiResult.INTERNAL;
        }

        private static bool EyeTrackerConnectionFailed(ApiResult errorCode)
        {
            return errorCode == ApiResult.STREAM_NOT_CONNECTED || errorCode == ApiResult.NOT_SUPPORTED;
        }
    }
}
