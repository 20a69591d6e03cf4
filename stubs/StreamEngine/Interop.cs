// Stand-in for the device maker's raw stream library: its calls, on the simulated tracker.
// Licence keys: whatever key it is handed, it answers that the key is not valid.
namespace Tobii.StreamEngine
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// The library's calls. Each returns a <see cref="tobii_error_t"/>; handles are opaque pointers.
    /// </summary>
    public static class Interop
    {
        private static readonly Dictionary<IntPtr, object> Handles = new Dictionary<IntPtr, object>();
        private static long _lastHandle;

        /// <summary>
        /// Creates an API context whose messages go to the log sink given.
        /// </summary>
        public static tobii_error_t tobii_api_create(out IntPtr api, tobii_custom_log_t custom_log)
        {
            api = Add(new Api(custom_log));
            return tobii_error_t.TOBII_ERROR_NO_ERROR;
        }

        public static tobii_error_t tobii_api_destroy(IntPtr api)
        {
            return Remove<Api>(api) != null ? tobii_error_t.TOBII_ERROR_NO_ERROR : tobii_error_t.TOBII_ERROR_INVALID_PARAMETER;
        }

        /// <summary>
        /// Opens the tracker at the URL. One result per licence key is added to the list given (none is valid).
        /// </summary>
        public static tobii_error_t tobii_device_create_ex(IntPtr api, string url, string[] license_keys,
            List<tobii_license_validation_result_t> license_results, out IntPtr device)
        {
            device = IntPtr.Zero;
            var context = Find<Api>(api);
            if (context == null)
            {
                return tobii_error_t.TOBII_ERROR_INVALID_PARAMETER;
            }

            foreach (var key in license_keys ?? new string[0])
            {
                license_results?.Add(tobii_license_validation_result_t.TOBII_LICENSE_VALIDATION_RESULT_TAMPERED);
                context.Log(tobii_log_level_t.TOBII_LOG_LEVEL_WARN, "License key is not valid");
            }

            var handle = SimulatedEyeTracker.At(url)?.Open();
            if (handle == null)
            {
                context.Log(tobii_log_level_t.TOBII_LOG_LEVEL_ERROR, "No eye tracker answers at " + url);
                return tobii_error_t.TOBII_ERROR_CONNECTION_FAILED;
            }

            context.Log(tobii_log_level_t.TOBII_LOG_LEVEL_INFO, "Connected to " + url);
            device = Add(handle);
            return tobii_error_t.TOBII_ERROR_NO_ERROR;
        }

        public static tobii_error_t tobii_device_destroy(IntPtr device)
        {
            var handle = Remove<SimulatedEyeTracker.Handle>(device);
            if (handle == null)
            {
                return tobii_error_t.TOBII_ERROR_INVALID_PARAMETER;
            }

            handle.Device.Close(handle);
            return tobii_error_t.TOBII_ERROR_NO_ERROR;
        }

        public static tobii_error_t tobii_get_device_info(IntPtr device, out tobii_device_info_t device_info)
        {
            device_info = new tobii_device_info_t();
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.GetDeviceInfo(out device_info);
        }

        public static tobii_error_t tobii_get_track_box(IntPtr device, out tobii_track_box_t track_box)
        {
            track_box = new tobii_track_box_t();
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.GetTrackBox(out track_box);
        }

        public static tobii_error_t tobii_get_geometry_mounting(IntPtr device, out tobii_geometry_mounting_t geometry)
        {
            geometry = new tobii_geometry_mounting_t();
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.GetGeometryMounting(out geometry);
        }

        public static tobii_error_t tobii_get_display_area(IntPtr device, out tobii_display_area_t display_area)
        {
            display_area = new tobii_display_area_t();
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.GetDisplayArea(out display_area);
        }

        public static tobii_error_t tobii_set_display_area(IntPtr device, ref tobii_display_area_t display_area)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.SetDisplayArea(display_area);
        }

        public static tobii_error_t tobii_capability_supported(IntPtr device, tobii_capability_t capability, out bool supported)
        {
            supported = false;
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.CapabilitySupported(capability, out supported);
        }

        public static tobii_error_t tobii_gaze_data_subscribe(IntPtr device, tobii_gaze_data_callback_t callback)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null || callback == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.Subscribe(handle, callback);
        }

        public static tobii_error_t tobii_gaze_data_unsubscribe(IntPtr device)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.Unsubscribe(handle);
        }

        /// <summary>
        /// Waits (at most the time given) until the device has something for <see cref="tobii_device_process_callbacks"/>.
        /// </summary>
        public static tobii_error_t tobii_wait_for_callbacks(IntPtr device, int timeout_ms)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.WaitForCallbacks(handle, timeout_ms);
        }

        /// <summary>
        /// Calls the subscribed callbacks for what the device has sent, on the calling thread.
        /// </summary>
        public static tobii_error_t tobii_device_process_callbacks(IntPtr device)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.ProcessCallbacks(handle);
        }

        public static tobii_error_t tobii_calibration_start(IntPtr device)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.StartCalibration(handle);
        }

        public static tobii_error_t tobii_calibration_stop(IntPtr device)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.StopCalibration(handle);
        }

        public static tobii_error_t tobii_calibration_clear(IntPtr device)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.ClearCalibration(handle);
        }

        public static tobii_error_t tobii_calibration_collect_data_2d(IntPtr device, float x, float y)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.CollectPoint(handle, x, y);
        }

        public static tobii_error_t tobii_calibration_discard_data_2d(IntPtr device, float x, float y)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.DiscardPoint(handle, x, y);
        }

        public static tobii_error_t tobii_calibration_compute_and_apply(IntPtr device)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.ComputeAndApply(handle);
        }

        public static tobii_error_t tobii_calibration_retrieve(IntPtr device, out byte[] data)
        {
            data = null;
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.RetrieveCalibration(out data);
        }

        public static tobii_error_t tobii_calibration_apply(IntPtr device, byte[] data)
        {
            var handle = Find<SimulatedEyeTracker.Handle>(device);
            return handle == null ? tobii_error_t.TOBII_ERROR_INVALID_PARAMETER : handle.Device.ApplyCalibration(data);
        }

        /// <summary>
        /// Reads the points held in calibration data.
        /// </summary>
        public static tobii_error_t tobii_calibration_parse(IntPtr api, byte[] data, out List<tobii_calibration_point_data_t> points)
        {
            points = new List<tobii_calibration_point_data_t>();
            if (Find<Api>(api) == null)
            {
                return tobii_error_t.TOBII_ERROR_INVALID_PARAMETER;
            }

            return SimulatedEyeTracker.TryRead(data, out points) ? tobii_error_t.TOBII_ERROR_NO_ERROR : tobii_error_t.TOBII_ERROR_INVALID_PARAMETER;
        }

        private static IntPtr Add(object value)
        {
            // Handles are consecutive numbers starting at 1, and each one is a key into this
            // table. IntPtr.Zero is never given out. The native library instead hands out pointers
            // to its own memory.
            var pointer = new IntPtr(Interlocked.Increment(ref _lastHandle));
            lock (Handles)
            {
                Handles.Add(pointer, value);
            }

            return pointer;
        }

        private static T Find<T>(IntPtr pointer) where T : class
        {
            lock (Handles)
            {
                object value;
                return Handles.TryGetValue(pointer, out value) ? value as T : null;
            }
        }

        private static T Remove<T>(IntPtr pointer) where T : class
        {
            lock (Handles)
            {
                var value = Find<T>(pointer);
                if (value != null)
                {
                    Handles.Remove(pointer);
                }

                return value;
            }
        }

        private sealed class Api
        {
            private readonly tobii_custom_log_t _log;

            public Api(tobii_custom_log_t log)
            {
                _log = log;
            }

            public void Log(tobii_log_level_t level, string text)
            {
                _log.log_func?.Invoke(_log.log_context, level, text);
            }
        }
    }
}
