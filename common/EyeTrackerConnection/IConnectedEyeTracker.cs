namespace Tobii.EyeX.Configuration.Common.EyeTrackerConnection
{
    using System;
    using Tobii.StreamEngine;
    using Tobii.StreamEngine.Net;

    /// <summary>
    /// An open eye tracker. Every call throws <see cref="TobiiApiException"/> when the tracker refuses it.
    /// </summary>
    public interface IConnectedEyeTracker : IDisposable
    {
        /// <summary>Gaze samples, raised on the tracker's own thread while tracking.</summary>
        event EventHandler<tobii_gaze_data_t> GazeData;

        /// <summary>The tracker failed while sending data; tracking has stopped.</summary>
        event EventHandler<EyeTrackerErrorEventArgs> ConnectedEyeTrackerError;

        tobii_device_info_t GetDeviceInfo();

        tobii_track_box_t GetTrackBox();

        tobii_geometry_mounting_t GetGeometryMounting();

        /// <summary>The display area the tracker holds, in its own coordinate system.</summary>
        DisplayArea GetDisplayArea();

        /// <summary>Stores the display area on the tracker.</summary>
        void SetDisplayArea(DisplayArea displayArea);

        /// <summary>Whether the tracker takes a display area (<see cref="SetDisplayArea"/>).</summary>
        bool IsXConfigWritable();

        void StartTracking();

        void StopTracking();

        void StartCalibration();

        void StopCalibration();

        void ClearCalibration();

        void AddCalibrationPoint(TobiiVector2 point);

        void RemoveCalibrationPoint(TobiiVector2 point);

        void ComputeCalibration();

        byte[] GetCalibration();

        void SetCalibration(byte[] calibration);
    }
}
