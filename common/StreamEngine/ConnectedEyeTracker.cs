/*
 * Wraps one device handle of the raw stream library. The constructor creates it, getters and
 * calibration calls pass straight through and throw on any error, and Dispose destroys it.
 * Tracking is tied to a run counter: StartTracking subscribes and starts a thread bound to the new
 * run number, and StopTracking, Dispose or a failure on that thread bump the counter so that
 * thread's loop ends. Only start, stop and dispose take the lock.
 */
namespace Tobii.EyeX.Configuration.Common.StreamEngine
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using Tobii.Common.Logging;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.StreamEngine;
    using DisplayArea = Tobii.StreamEngine.Net.DisplayArea;
    using Point3D = Tobii.StreamEngine.Net.Point3D;

    /// <summary>
    /// An eye tracker opened through the raw stream library. Each call that the library refuses throws
    /// <see cref="TobiiApiException"/> with the library's error. While tracking, a thread of its own waits for the
    /// tracker's callbacks and raises <see cref="GazeData"/>; an error there stops tracking and raises
    /// <see cref="ConnectedEyeTrackerError"/>.
    /// </summary>
    public sealed class ConnectedEyeTracker : IConnectedEyeTracker
    {
        /// <summary>
        /// Bounds each wait, so a retired run's thread sees the changed counter within about half a
        /// second.
        /// </summary>
        private const int CallbackWaitMs = 500;

        /// <summary>
        /// Makes subscribing, unsubscribing and destroying change together with the run number they
        /// belong to.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _url;

        // Kept in a field so the callback handed to the library is not collected while it may be called.
        private readonly tobii_gaze_data_callback_t _gazeDataCallback;

        private IntPtr _device;
        /// <summary>
        /// Generation number of the current tracking run; any increment retires the thread started
        /// for the previous value.
        /// </summary>
        private int _trackingRun;

        public ConnectedEyeTracker(IntPtr apiContext, string url, string[] licenseKeys)
        {
            _url = url;
            _gazeDataCallback = OnGazeData;

            var licenseResults = new List<tobii_license_validation_result_t>();
            // If creation fails, Check throws out of the constructor, so no instance exists with a
            // failed handle.
            Check(Interop.tobii_device_create_ex(apiContext, url, licenseKeys, licenseResults, out _device), "Connect to " + url);

            // There is one result per licence key, matched by position; a refused key is only
            // logged, and construction goes on.
            for (int i = 0; i < licenseResults.Count; i++)
            {
                if (licenseResults[i] != tobii_license_validation_result_t.TOBII_LICENSE_VALIDATION_RESULT_OK)
                {
                    this.LogWarning(string.Format(CultureInfo.InvariantCulture, "Eye tracker {0} did not accept licence key {1}: {2}", url, i, licenseResults[i]));
                }
            }
        }

        public event EventHandler<tobii_gaze_data_t> GazeData;

        public event EventHandler<EyeTrackerErrorEventArgs> ConnectedEyeTrackerError;

        public tobii_device_info_t GetDeviceInfo()
        {
            tobii_device_info_t deviceInfo;
            Check(Interop.tobii_get_device_info(_device, out deviceInfo), "Get device info");
            return deviceInfo;
        }

        public tobii_track_box_t GetTrackBox()
        {
            tobii_track_box_t trackBox;
            Check(Interop.tobii_get_track_box(_device, out trackBox), "Get track box");
            return trackBox;
        }

        public tobii_geometry_mounting_t GetGeometryMounting()
        {
            tobii_geometry_mounting_t geometryMounting;
            Check(Interop.tobii_get_geometry_mounting(_device, out geometryMounting), "Get geometry mounting");
            return geometryMounting;
        }

        public DisplayArea GetDisplayArea()
        {
            tobii_display_area_t displayArea;
            Check(Interop.tobii_get_display_area(_device, out displayArea), "Get display area");
            // Only the top-left, top-right and bottom-left corners are carried, in millimeters,
            // widened from float.
            return new DisplayArea(ToPoint(displayArea.top_left_mm_xyz), ToPoint(displayArea.top_right_mm_xyz), ToPoint(displayArea.bottom_left_mm_xyz));
        }

        public void SetDisplayArea(DisplayArea displayArea)
        {
            var area = new tobii_display_area_t
            {
                top_left_mm_xyz = ToVector(displayArea.TopLeft),
                top_right_mm_xyz = ToVector(displayArea.TopRight),
                bottom_left_mm_xyz = ToVector(displayArea.BottomLeft)
            };
            Check(Interop.tobii_set_display_area(_device, ref area), "Set display area");
        }

        /// <summary>
        /// Asks the tracker for the display-area-writable capability instead of trying a write.
        /// </summary>
        public bool IsXConfigWritable()
        {
            bool supported;
            Check(Interop.tobii_capability_supported(_device, tobii_capability_t.TOBII_CAPABILITY_DISPLAY_AREA_WRITABLE, out supported), "Read display area capability");
            return supported;
        }

        public void StartTracking()
        {
            lock (_lock)
            {
                // Subscribes before bumping the counter, so if subscribing throws, no thread
                // starts and the run number is unchanged.
                Check(Interop.tobii_gaze_data_subscribe(_device, _gazeDataCallback), "Start tracking");
                int run = Interlocked.Increment(ref _trackingRun);
                // The thread works on this copy of the handle, not on the field.
                IntPtr device = _device;
                // A background thread, so it does not keep the process alive.
                new Thread(() => ProcessCallbacks(device, run)) { IsBackground = true, Name = "Eye tracker callbacks" }.Start();
            }
        }

        public void StopTracking()
        {
            lock (_lock)
            {
                // Bumped before unsubscribing, so the thread stops even when unsubscribing throws.
                Interlocked.Increment(ref _trackingRun);
                Check(Interop.tobii_gaze_data_unsubscribe(_device), "Stop tracking");
            }
        }

        public void StartCalibration()
        {
            Check(Interop.tobii_calibration_start(_device), "Start calibration");
        }

        public void StopCalibration()
        {
            Check(Interop.tobii_calibration_stop(_device), "Stop calibration");
        }

        public void ClearCalibration()
        {
            Check(Interop.tobii_calibration_clear(_device), "Clear calibration");
        }

        public void AddCalibrationPoint(TobiiVector2 point)
        {
            Check(Interop.tobii_calibration_collect_data_2d(_device, point.x, point.y), "Add calibration point");
        }

        public void RemoveCalibrationPoint(TobiiVector2 point)
        {
            Check(Interop.tobii_calibration_discard_data_2d(_device, point.x, point.y), "Remove calibration point");
        }

        public void ComputeCalibration()
        {
            // Computes from the points collected so far and applies the result in the same library
            // call.
            Check(Interop.tobii_calibration_compute_and_apply(_device), "Compute calibration");
        }

        /// <summary>
        /// Returns the calibration as an opaque byte blob in the form SetCalibration takes back.
        /// </summary>
        public byte[] GetCalibration()
        {
            byte[] calibration;
            Check(Interop.tobii_calibration_retrieve(_device, out calibration), "Get calibration");
            return calibration;
        }

        public void SetCalibration(byte[] calibration)
        {
            Check(Interop.tobii_calibration_apply(_device, calibration), "Set calibration");
        }

        /// <summary>
        /// Closes the tracker; a running callback thread ends.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                // Retires any running thread before destroying the handle; a second call finds the
                // handle zero and destroys nothing.
                Interlocked.Increment(ref _trackingRun);
                if (_device != IntPtr.Zero)
                {
                    Interop.tobii_device_destroy(_device);
                    _device = IntPtr.Zero;
                }
            }
        }

        private static void Check(tobii_error_t error, string operation)
        {
            if (error != tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                throw new TobiiApiException(error, operation);
            }
        }

        private static Point3D ToPoint(TobiiVector3 vector)
        {
            return new Point3D(vector.x, vector.y, vector.z);
        }

        private static TobiiVector3 ToVector(Point3D point)
        {
            // Doubles are narrowed to float for the library, so precision beyond float is lost on
            // a set.
            return new TobiiVector3 { x = (float)point.X, y = (float)point.Y, z = (float)point.Z };
        }

        /// <summary>
        /// Runs on the callback thread of one tracking run, until tracking stops or the tracker fails.
        /// </summary>
        private void ProcessCallbacks(IntPtr device, int run)
        {
            // Ends as soon as the counter moves past this thread's run number, whoever moved it.
            while (run == Volatile.Read(ref _trackingRun))
            {
                var error = Interop.tobii_wait_for_callbacks(device, CallbackWaitMs);
                if (error == tobii_error_t.TOBII_ERROR_TIMED_OUT)
                {
                    // A timeout only means no data arrived within CallbackWaitMs; the loop
                    // rechecks the counter and waits again.
                    continue;
                }

                if (error == tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    // Processing the callbacks is what invokes OnGazeData, on this thread.
                    error = Interop.tobii_device_process_callbacks(device);
                }

                if (error != tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    // Moves the counter only if it still holds this run, so a newer run is never
                    // retired by an old thread. Example: run 3 fails with the counter at 3, so the
                    // counter becomes 4 and the error is raised. If StopTracking already made it
                    // 4, nothing is raised.
                    if (Interlocked.CompareExchange(ref _trackingRun, run + 1, run) == run)
                    {
                        this.LogError(string.Format(CultureInfo.InvariantCulture, "Eye tracker {0} stopped sending data: {1}", _url, error));
                        ConnectedEyeTrackerError?.Invoke(this, new EyeTrackerErrorEventArgs(error, "The eye tracker stopped sending data"));
                    }

                    return;
                }
            }
        }

        private void OnGazeData(ref tobii_gaze_data_t gazeData, IntPtr userData)
        {
            // Runs on the callback thread, so handlers are called off the thread that started
            // tracking.
            GazeData?.Invoke(this, gazeData);
        }
    }
}
