namespace Tobii.EyeX.Configuration.Tests.EyeTracker
{
    using System;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.StreamEngine;

    /// <summary>
    /// Gaze samples as the tracker sends them, and trackers opened as the program opens them.
    /// </summary>
    internal static class Samples
    {
        /// <summary>
        /// A sample with both eyes at the same place: normalized track-box position x, y and distance in mm.
        /// </summary>
        public static tobii_gaze_data_t BothEyes(float x, float y, float distanceMm, bool seen = true)
        {
            var eye = Eye(x, y, distanceMm, seen);
            return new tobii_gaze_data_t { timestamp_system_us = 1000, left = eye, right = eye };
        }

        public static tobii_gaze_data_eye_t Eye(float x, float y, float distanceMm, bool seen)
        {
            var validity = seen ? tobii_validity_t.TOBII_VALIDITY_VALID : tobii_validity_t.TOBII_VALIDITY_INVALID;
            return new tobii_gaze_data_eye_t
            {
                gaze_origin_validity = validity,
                gaze_origin_from_eye_tracker_mm_xyz = new TobiiVector3 { z = distanceMm },
                eye_position_in_track_box_normalized_xyz = new TobiiVector3 { x = x, y = y, z = 0.5f },
                gaze_point_validity = validity,
                gaze_point_on_display_normalized_xy = seen ? new TobiiVector2 { x = 0.5f, y = 0.5f } : new TobiiVector2()
            };
        }

        /// <summary>
        /// A tracker URL of its own for each test, so tests running side by side do not share a simulated device.
        /// </summary>
        public static string NewUrl()
        {
            return "tet-usb://TEST-" + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The factory the program registers, after the library start-up the program does.
        /// </summary>
        public static IConnectedEyeTrackerFactory Factory()
        {
            if (EyeTrackerFactory.ApiContext == IntPtr.Zero)
            {
                EyeTrackerFactory.Init(new tobii_custom_log_t());
            }

            return new ConnectedEyeTrackerFactory(new ConfigurationLicenseKeyProvider());
        }
    }
}
