// Stand-in for the device maker's raw stream library: the eye tracker itself, simulated.
// It answers at a tracker URL (see EyeTrackerSettings), reports what its settings say, keeps the calibration points
// added and computes calibration data from them, keeps the display area it is given, and, as if a person sat before it,
// sends each tracking connection gaze samples at its settings' rate (see Person); its caller may feed samples too.
namespace Tobii.StreamEngine
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// A simulated eye tracker. One exists per URL; the program reaches it through <see cref="Interop"/>.
    /// </summary>
    public class SimulatedEyeTracker
    {
        private const string TcpScheme = "tet-tcp://";
        private const string UsbScheme = "tet-usb://";
        private const uint CalibrationMagic = 0x4C414353; // "SCAL"

        private static readonly Dictionary<string, SimulatedEyeTracker> Devices = new Dictionary<string, SimulatedEyeTracker>();
        private static readonly List<SimulatedEyeTracker> Reached = new List<SimulatedEyeTracker>();

        private readonly object _lock = new object();
        private readonly List<Handle> _handles = new List<Handle>();
        private readonly List<tobii_calibration_point_data_t> _collectedPoints = new List<tobii_calibration_point_data_t>();
        private Handle _calibratingHandle;
        private byte[] _calibration;
        private tobii_gaze_data_t? _lastSample;
        private tobii_display_area_t _displayArea;

        private SimulatedEyeTracker(string url, EyeTrackerSettings settings)
        {
            Url = url;
            Settings = settings;
        }

        public string Url { get; }

        public EyeTrackerSettings Settings { get; }

        /// <summary>
        /// The device at the URL, or null when no tracker answers there.
        /// </summary>
        public static SimulatedEyeTracker At(string url)
        {
            lock (Devices)
            {
                SimulatedEyeTracker device;
                if (url != null && Devices.TryGetValue(url, out device))
                {
                    return device;
                }

                var settings = NewSettingsAt(url);
                if (settings == null)
                {
                    return null;
                }

                device = new SimulatedEyeTracker(url, settings);
                Devices.Add(url, device);
                Reached.Add(device);
                return device;
            }
        }

        /// <summary>
        /// The settings of the tracker at the URL, without reaching it: those of the device if one was reached there,
        /// else those a device there would start from; null when no tracker answers there.
        /// </summary>
        internal static EyeTrackerSettings SettingsAt(string url)
        {
            lock (Devices)
            {
                SimulatedEyeTracker device;
                return url != null && Devices.TryGetValue(url, out device) ? device.Settings : NewSettingsAt(url);
            }
        }

        private static EyeTrackerSettings NewSettingsAt(string url)
        {
            if (url == null || url == TcpScheme || url == UsbScheme || !(url.StartsWith(TcpScheme, StringComparison.Ordinal) || url.StartsWith(UsbScheme, StringComparison.Ordinal)))
            {
                return null;
            }

            var settings = EyeTrackerSettings.Load();
            return settings.Url != null && settings.Url != url ? null : settings;
        }

        /// <summary>
        /// The addresses at which a tracker answers now: the machine's own tracker (the settings' url, else
        /// tet-usb://&lt;serial number&gt;) first, then every other address reached so far. An unplugged tracker is
        /// not listed.
        /// </summary>
        internal static List<string> ListUrls()
        {
            var settings = EyeTrackerSettings.Load();
            var own = At(settings.Url ?? UsbScheme + settings.SerialNumber);
            lock (Devices)
            {
                var devices = new List<SimulatedEyeTracker>();
                if (own != null)
                {
                    devices.Add(own);
                }

                devices.AddRange(Reached.Where(d => d != own));
                return devices.Where(d => d.Settings.Connected).Select(d => d.Url).ToList();
            }
        }

        /// <summary>
        /// The tracker takes one gaze sample: it goes to every open connection that tracks.
        /// </summary>
        public void Feed(tobii_gaze_data_t sample)
        {
            lock (_lock)
            {
                _lastSample = sample;
                foreach (var handle in _handles.Where(h => h.Callback != null))
                {
                    lock (handle)
                    {
                        handle.Pending.Enqueue(sample);
                        Monitor.PulseAll(handle);
                    }
                }
            }
        }

        /// <summary>
        /// The tracker is unplugged: every call on it fails from now on, and waiting connections wake up.
        /// </summary>
        public void Unplug()
        {
            lock (_lock)
            {
                Settings.Connected = false;
                foreach (var handle in _handles)
                {
                    lock (handle)
                    {
                        Monitor.PulseAll(handle);
                    }
                }
            }
        }

        internal Handle Open()
        {
            lock (_lock)
            {
                if (!Settings.Connected)
                {
                    return null;
                }

                var handle = new Handle(this);
                _handles.Add(handle);
                return handle;
            }
        }

        internal void Close(Handle handle)
        {
            lock (_lock)
            {
                _handles.Remove(handle);
                if (_calibratingHandle == handle)
                {
                    _calibratingHandle = null;
                }

                lock (handle)
                {
                    handle.Callback = null;
                    handle.Closed = true;
                    Monitor.PulseAll(handle);
                }
            }
        }

        internal tobii_error_t GetDeviceInfo(out tobii_device_info_t info)
        {
            info = new tobii_device_info_t
            {
                serial_number = Settings.SerialNumber,
                model = Settings.Model,
                generation = Settings.Generation,
                firmware_version = Settings.FirmwareVersion
            };
            return State();
        }

        internal tobii_error_t GetTrackBox(out tobii_track_box_t trackBox)
        {
            float left = -Settings.TrackBoxWidthMm / 2;
            float lower = -Settings.TrackBoxHeightMm / 2;
            trackBox = new tobii_track_box_t
            {
                front_lower_left_xyz = new TobiiVector3 { x = left, y = lower, z = Settings.TrackBoxFrontMm },
                back_lower_left_xyz = new TobiiVector3 { x = left, y = lower, z = Settings.TrackBoxBackMm }
            };
            return State();
        }

        internal tobii_error_t GetGeometryMounting(out tobii_geometry_mounting_t geometry)
        {
            geometry = new tobii_geometry_mounting_t();
            if (State() != tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                return State();
            }

            if (!Settings.GeometrySupported)
            {
                return tobii_error_t.TOBII_ERROR_NOT_SUPPORTED;
            }

            geometry = new tobii_geometry_mounting_t
            {
                guides = Settings.Guides,
                width_mm = Settings.WidthMm,
                angle_deg = Settings.AngleDeg,
                internal_offset_mm_xyz = Settings.InternalOffsetMm,
                external_offset_mm_xyz = Settings.ExternalOffsetMm
            };
            return tobii_error_t.TOBII_ERROR_NO_ERROR;
        }

        /// <summary>
        /// The display area last given to the tracker (all zero before any was set).
        /// </summary>
        internal tobii_error_t GetDisplayArea(out tobii_display_area_t displayArea)
        {
            lock (_lock)
            {
                displayArea = _displayArea;
                return State();
            }
        }

        internal tobii_error_t SetDisplayArea(tobii_display_area_t displayArea)
        {
            lock (_lock)
            {
                if (State() != tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    return State();
                }

                if (!Settings.DisplayAreaWritable)
                {
                    return tobii_error_t.TOBII_ERROR_NOT_SUPPORTED;
                }

                _displayArea = displayArea;
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            }
        }

        internal tobii_error_t CapabilitySupported(tobii_capability_t capability, out bool supported)
        {
            supported = capability == tobii_capability_t.TOBII_CAPABILITY_DISPLAY_AREA_WRITABLE && Settings.DisplayAreaWritable;
            return State();
        }

        internal tobii_error_t Subscribe(Handle handle, tobii_gaze_data_callback_t callback)
        {
            lock (_lock)
            {
                if (State() != tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    return State();
                }

                if (handle.Callback != null)
                {
                    return tobii_error_t.TOBII_ERROR_ALREADY_SUBSCRIBED;
                }

                handle.Callback = callback;
                handle.NextSampleUs = Person.NowUs();
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            }
        }

        internal tobii_error_t Unsubscribe(Handle handle)
        {
            lock (_lock)
            {
                if (handle.Callback == null)
                {
                    return tobii_error_t.TOBII_ERROR_NOT_SUBSCRIBED;
                }

                lock (handle)
                {
                    handle.Callback = null;
                    handle.Pending.Clear();
                    Monitor.PulseAll(handle);
                }

                return State();
            }
        }

        /// <summary>
        /// Blocks until samples are waiting for the connection, the device goes away, or the time runs out. While the
        /// connection tracks, the tracker makes its next own sample when that sample's time has come.
        /// </summary>
        internal tobii_error_t WaitForCallbacks(Handle handle, int timeoutMs)
        {
            lock (handle)
            {
                if (handle.Pending.Count == 0 && !handle.Closed && Settings.Connected && handle.Callback != null)
                {
                    Monitor.Wait(handle, MsUntilNextSample(handle, timeoutMs));
                }
            }

            if (MsUntilNextSample(handle, timeoutMs) == 0)
            {
                SendNextSample(handle);
            }

            lock (handle)
            {
                if (!Settings.Connected)
                {
                    return tobii_error_t.TOBII_ERROR_CONNECTION_FAILED;
                }

                return handle.Pending.Count > 0 ? tobii_error_t.TOBII_ERROR_NO_ERROR : tobii_error_t.TOBII_ERROR_TIMED_OUT;
            }
        }

        /// <summary>
        /// The milliseconds until the connection's next own sample is due, at most the time given (which is also the
        /// answer while the connection does not track or the tracker makes no samples).
        /// </summary>
        private int MsUntilNextSample(Handle handle, int timeoutMs)
        {
            lock (handle)
            {
                if (handle.Callback == null || Settings.GazeFrequencyHz <= 0)
                {
                    return timeoutMs;
                }

                return (int)Math.Max(0, Math.Min(timeoutMs, (handle.NextSampleUs - Person.NowUs()) / 1000));
            }
        }

        /// <summary>
        /// Takes a sample of the person before the tracker and queues it for the connection, if it still tracks.
        /// </summary>
        private void SendNextSample(Handle handle)
        {
            var sample = Person.Sample(Settings);
            lock (_lock)
            {
                lock (handle)
                {
                    if (handle.Callback == null || Settings.GazeFrequencyHz <= 0)
                    {
                        return;
                    }

                    _lastSample = sample;
                    handle.Pending.Enqueue(sample);
                    handle.NextSampleUs = Math.Max(handle.NextSampleUs + 1000000 / Settings.GazeFrequencyHz, sample.timestamp_system_us);
                }
            }
        }

        /// <summary>
        /// Hands the samples waiting for the connection to its gaze callback, on the calling thread.
        /// </summary>
        internal tobii_error_t ProcessCallbacks(Handle handle)
        {
            while (true)
            {
                tobii_gaze_data_t sample;
                tobii_gaze_data_callback_t callback;
                lock (handle)
                {
                    if (!Settings.Connected)
                    {
                        return tobii_error_t.TOBII_ERROR_CONNECTION_FAILED;
                    }

                    callback = handle.Callback;
                    if (handle.Pending.Count == 0 || callback == null)
                    {
                        return tobii_error_t.TOBII_ERROR_NO_ERROR;
                    }

                    sample = handle.Pending.Dequeue();
                }

                callback(ref sample, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Starts a calibration on the connection; one that has it started already goes on with it, with no error.
        /// </summary>
        internal tobii_error_t StartCalibration(Handle handle)
        {
            lock (_lock)
            {
                if (State() != tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    return State();
                }

                if (_calibratingHandle != null && _calibratingHandle != handle)
                {
                    return tobii_error_t.TOBII_ERROR_CALIBRATION_ALREADY_STARTED;
                }

                _calibratingHandle = handle;
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            }
        }

        /// <summary>
        /// Stops the connection's calibration; a connection that has none started stops nothing, with no error.
        /// </summary>
        internal tobii_error_t StopCalibration(Handle handle)
        {
            lock (_lock)
            {
                var error = _calibratingHandle == null ? State() : Calibrating(handle);
                if (error == tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    _calibratingHandle = null;
                }

                return error;
            }
        }

        internal tobii_error_t ClearCalibration(Handle handle)
        {
            lock (_lock)
            {
                var error = Calibrating(handle);
                if (error == tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    _collectedPoints.Clear();
                    _calibration = null;
                }

                return error;
            }
        }

        /// <summary>
        /// Collects data at a point: each eye counts as seen there if the last gaze sample had a valid gaze origin for it.
        /// </summary>
        internal tobii_error_t CollectPoint(Handle handle, float x, float y)
        {
            lock (_lock)
            {
                var error = Calibrating(handle);
                if (error != tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    return error;
                }

                if (x < 0 || x > 1 || y < 0 || y > 1)
                {
                    return tobii_error_t.TOBII_ERROR_INVALID_PARAMETER;
                }

                _collectedPoints.RemoveAll(p => p.point_xy.x == x && p.point_xy.y == y);
                _collectedPoints.Add(new tobii_calibration_point_data_t
                {
                    point_xy = new TobiiVector2 { x = x, y = y },
                    left_status = Seen(_lastSample?.left),
                    right_status = Seen(_lastSample?.right)
                });
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            }
        }

        internal tobii_error_t DiscardPoint(Handle handle, float x, float y)
        {
            lock (_lock)
            {
                var error = Calibrating(handle);
                if (error == tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    _collectedPoints.RemoveAll(p => p.point_xy.x == x && p.point_xy.y == y);
                }

                return error;
            }
        }

        /// <summary>
        /// Computes calibration data from the points collected and applies it; it needs one point where an eye was seen.
        /// </summary>
        internal tobii_error_t ComputeAndApply(Handle handle)
        {
            lock (_lock)
            {
                var error = Calibrating(handle);
                if (error != tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    return error;
                }

                const tobii_calibration_point_status_t used = tobii_calibration_point_status_t.TOBII_CALIBRATION_POINT_STATUS_VALID_AND_USED_IN_CALIBRATION;
                if (!_collectedPoints.Any(p => p.left_status == used || p.right_status == used))
                {
                    return tobii_error_t.TOBII_ERROR_COULD_NOT_COMPUTE_CALIBRATION;
                }

                _calibration = Write(_collectedPoints);
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            }
        }

        internal tobii_error_t RetrieveCalibration(out byte[] data)
        {
            lock (_lock)
            {
                data = _calibration ?? Write(new tobii_calibration_point_data_t[0]);
                return State();
            }
        }

        internal tobii_error_t ApplyCalibration(byte[] data)
        {
            lock (_lock)
            {
                if (State() != tobii_error_t.TOBII_ERROR_NO_ERROR)
                {
                    return State();
                }

                List<tobii_calibration_point_data_t> points;
                if (!TryRead(data, out points))
                {
                    return tobii_error_t.TOBII_ERROR_INVALID_PARAMETER;
                }

                _calibration = (byte[])data.Clone();
                return tobii_error_t.TOBII_ERROR_NO_ERROR;
            }
        }

        /// <summary>
        /// Reads calibration data in this tracker's format: a magic number, the point count, then x, y and both
        /// statuses per point.
        /// </summary>
        internal static bool TryRead(byte[] data, out List<tobii_calibration_point_data_t> points)
        {
            points = new List<tobii_calibration_point_data_t>();
            if (data == null || data.Length < 8)
            {
                return false;
            }

            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                if (reader.ReadUInt32() != CalibrationMagic)
                {
                    return false;
                }

                int count = reader.ReadInt32();
                if (count < 0 || data.Length != 8 + count * 16)
                {
                    return false;
                }

                for (int i = 0; i < count; i++)
                {
                    points.Add(new tobii_calibration_point_data_t
                    {
                        point_xy = new TobiiVector2 { x = reader.ReadSingle(), y = reader.ReadSingle() },
                        left_status = (tobii_calibration_point_status_t)reader.ReadInt32(),
                        right_status = (tobii_calibration_point_status_t)reader.ReadInt32()
                    });
                }
            }

            return true;
        }

        private static byte[] Write(IList<tobii_calibration_point_data_t> points)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(CalibrationMagic);
                writer.Write(points.Count);
                foreach (var point in points)
                {
                    writer.Write(point.point_xy.x);
                    writer.Write(point.point_xy.y);
                    writer.Write((int)point.left_status);
                    writer.Write((int)point.right_status);
                }
            }

            return stream.ToArray();
        }

        private static tobii_calibration_point_status_t Seen(tobii_gaze_data_eye_t? eye)
        {
            return eye.HasValue && eye.Value.gaze_origin_validity == tobii_validity_t.TOBII_VALIDITY_VALID
                ? tobii_calibration_point_status_t.TOBII_CALIBRATION_POINT_STATUS_VALID_AND_USED_IN_CALIBRATION
                : tobii_calibration_point_status_t.TOBII_CALIBRATION_POINT_STATUS_FAILED_OR_INVALID;
        }

        private tobii_error_t Calibrating(Handle handle)
        {
            if (State() != tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                return State();
            }

            return _calibratingHandle == handle ? tobii_error_t.TOBII_ERROR_NO_ERROR : tobii_error_t.TOBII_ERROR_CALIBRATION_NOT_STARTED;
        }

        private tobii_error_t State()
        {
            return Settings.Connected ? tobii_error_t.TOBII_ERROR_NO_ERROR : tobii_error_t.TOBII_ERROR_CONNECTION_FAILED;
        }

        /// <summary>
        /// One open connection to the device.
        /// </summary>
        internal sealed class Handle
        {
            public Handle(SimulatedEyeTracker device)
            {
                Device = device;
            }

            public SimulatedEyeTracker Device { get; }
            public tobii_gaze_data_callback_t Callback { get; set; }
            public Queue<tobii_gaze_data_t> Pending { get; } = new Queue<tobii_gaze_data_t>();
            public bool Closed { get; set; }
            public long NextSampleUs { get; set; }
        }
    }
}
