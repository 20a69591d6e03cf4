// Stand-in for the device maker's raw stream library: the person who sits before the
// simulated tracker. Both eyes are seen at the settings' distance and look where the mouse pointer is on the primary
// screen (user32, Windows only); where the pointer cannot be read, at the centre of the display.
namespace Tobii.StreamEngine
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Makes the gaze samples that the simulated tracker sends by itself.
    /// </summary>
    internal static class Person
    {
        private const float HalfEyeDistanceMm = 32;
        private const int ScreenWidthIndex = 0;
        private const int ScreenHeightIndex = 1;

        /// <summary>
        /// The clock of the samples, in microseconds (the machine's monotonic clock, as the program's timestamper).
        /// </summary>
        public static long NowUs()
        {
            return (long)(Stopwatch.GetTimestamp() * (1000000.0 / Stopwatch.Frequency));
        }

        /// <summary>
        /// One sample taken now of the person before a tracker with the settings given.
        /// </summary>
        public static tobii_gaze_data_t Sample(EyeTrackerSettings settings)
        {
            var distance = settings.EyeDistanceMm ?? (settings.TrackBoxFrontMm + settings.TrackBoxBackMm) / 2;
            var gazePoint = GazePoint();
            return new tobii_gaze_data_t
            {
                timestamp_system_us = NowUs(),
                left = Eye(settings, -HalfEyeDistanceMm, distance, gazePoint),
                right = Eye(settings, HalfEyeDistanceMm, distance, gazePoint)
            };
        }

        private static tobii_gaze_data_eye_t Eye(EyeTrackerSettings settings, float x, float distance, TobiiVector2 gazePoint)
        {
            return new tobii_gaze_data_eye_t
            {
                gaze_origin_validity = tobii_validity_t.TOBII_VALIDITY_VALID,
                gaze_origin_from_eye_tracker_mm_xyz = new TobiiVector3 { x = x, z = distance },
                eye_position_in_track_box_normalized_xyz = new TobiiVector3
                {
                    x = 0.5f + x / settings.TrackBoxWidthMm,
                    y = 0.5f,
                    z = (distance - settings.TrackBoxFrontMm) / (settings.TrackBoxBackMm - settings.TrackBoxFrontMm)
                },
                gaze_point_validity = tobii_validity_t.TOBII_VALIDITY_VALID,
                gaze_point_on_display_normalized_xy = gazePoint
            };
        }

        /// <summary>
        /// Where the person looks, normalized on the primary screen: the mouse pointer, else the centre.
        /// </summary>
        private static TobiiVector2 GazePoint()
        {
            try
            {
                NativePoint pointer;
                var width = GetSystemMetrics(ScreenWidthIndex);
                var height = GetSystemMetrics(ScreenHeightIndex);
                if (width > 0 && height > 0 && GetCursorPos(out pointer))
                {
                    return new TobiiVector2 { x = (float)pointer.X / width, y = (float)pointer.Y / height };
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
            }

            return new TobiiVector2 { x = 0.5f, y = 0.5f };
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetCursorPos(out NativePoint point);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [StructLayout(LayoutKind.Sequential)]
        private struct NativePoint
        {
            public int X;
            public int Y;
        }
    }
}
