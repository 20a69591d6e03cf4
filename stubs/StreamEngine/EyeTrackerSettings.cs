// Stand-in for the device maker's raw stream library: the settings of the simulated tracker.
// Source: the defaults below, overridden by the key=value lines of the file that the environment variable
// EYETRACKER_SETTINGS names (if set). Keys: url (only this address answers; unset: every tet-tcp:// and
// tet-usb:// address), connected (true/false), model, serial_number, firmware_version, generation,
// track_box_front_mm, track_box_back_mm, track_box_width_mm, track_box_height_mm, geometry_supported (true/false),
// guides, width_mm, angle_deg, internal_offset_mm and external_offset_mm (x,y,z), display_area_writable
// (true/false: the tracker takes a display area), gaze_frequency_hz (the gaze samples a tracking connection gets
// each second; 0: none but those fed), eye_distance_mm (how far the person's eyes are from the tracker; unset: the
// middle of the track box); and what the maker's native
// configuration library knows of the tracker's monitors: monitor_instance_id (the monitor with the tracker built in;
// unset: none) and integrated_monitor (true/false: the maker's monitor with an integrated tracker is connected).
namespace Tobii.StreamEngine
{
    using System;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// What the simulated tracker reports about itself. Tests may change a device's settings before the program opens it.
    /// </summary>
    public class EyeTrackerSettings
    {
        public const string FileVariable = "EYETRACKER_SETTINGS";

        public string Url { get; set; }
        public bool Connected { get; set; } = true;
        public string Model { get; set; } = "IS4_Large_Peripheral";
        public string SerialNumber { get; set; } = "IS4LP-0000-0001";
        public string FirmwareVersion { get; set; } = "2.9.0-4a8c7f1";
        public string Generation { get; set; } = "IS4";
        public float TrackBoxFrontMm { get; set; } = 500;
        public float TrackBoxBackMm { get; set; } = 800;
        public float TrackBoxWidthMm { get; set; } = 400;
        public float TrackBoxHeightMm { get; set; } = 300;
        public bool GeometrySupported { get; set; } = true;
        public int Guides { get; set; } = 2;
        public float WidthMm { get; set; } = 285;
        public float AngleDeg { get; set; } = 20;
        public TobiiVector3 InternalOffsetMm { get; set; } = new TobiiVector3 { z = -14.73f };
        public TobiiVector3 ExternalOffsetMm { get; set; } = new TobiiVector3 { y = -13.42f, z = 2 };
        public bool DisplayAreaWritable { get; set; } = true;
        public int GazeFrequencyHz { get; set; } = 30;
        public float? EyeDistanceMm { get; set; }
        public string MonitorInstanceId { get; set; }
        public bool IntegratedMonitor { get; set; }

        /// <summary>
        /// The defaults, overridden by the settings file if the environment names one.
        /// </summary>
        public static EyeTrackerSettings Load()
        {
            var settings = new EyeTrackerSettings();
            var path = Environment.GetEnvironmentVariable(FileVariable);
            if (!string.IsNullOrEmpty(path))
            {
                foreach (var line in File.ReadAllLines(path))
                {
                    var separator = line.IndexOf('=');
                    if (separator > 0 && !line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    {
                        settings.Set(line.Substring(0, separator).Trim(), line.Substring(separator + 1).Trim());
                    }
                }
            }

            return settings;
        }

        private void Set(string key, string value)
        {
            switch (key)
            {
                case "url": Url = value; break;
                case "connected": Connected = bool.Parse(value); break;
                case "model": Model = value; break;
                case "serial_number": SerialNumber = value; break;
                case "firmware_version": FirmwareVersion = value; break;
                case "generation": Generation = value; break;
                case "track_box_front_mm": TrackBoxFrontMm = Number(value); break;
                case "track_box_back_mm": TrackBoxBackMm = Number(value); break;
                case "track_box_width_mm": TrackBoxWidthMm = Number(value); break;
                case "track_box_height_mm": TrackBoxHeightMm = Number(value); break;
                case "geometry_supported": GeometrySupported = bool.Parse(value); break;
                case "guides": Guides = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "width_mm": WidthMm = Number(value); break;
                case "angle_deg": AngleDeg = Number(value); break;
                case "internal_offset_mm": InternalOffsetMm = Vector(value); break;
                case "external_offset_mm": ExternalOffsetMm = Vector(value); break;
                case "display_area_writable": DisplayAreaWritable = bool.Parse(value); break;
                case "gaze_frequency_hz": GazeFrequencyHz = int.Parse(value, CultureInfo.InvariantCulture); break;
                case "eye_distance_mm": EyeDistanceMm = Number(value); break;
                case "monitor_instance_id": MonitorInstanceId = value; break;
                case "integrated_monitor": IntegratedMonitor = bool.Parse(value); break;
                default: throw new InvalidDataException("Unknown eye tracker setting: " + key);
            }
        }

        private static float Number(string value)
        {
            return float.Parse(value, CultureInfo.InvariantCulture);
        }

        private static TobiiVector3 Vector(string value)
        {
            var parts = value.Split(',');
            return new TobiiVector3 { x = Number(parts[0]), y = Number(parts[1]), z = Number(parts[2]) };
        }
    }
}
