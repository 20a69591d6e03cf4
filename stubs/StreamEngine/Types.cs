// Stand-in for the device maker's raw stream library, which cannot be had: its value types.
namespace Tobii.StreamEngine
{
    using System;

    /// <summary>
    /// The result of every call of the library.
    /// </summary>
    public enum tobii_error_t
    {
        TOBII_ERROR_NO_ERROR,
        TOBII_ERROR_INTERNAL,
        TOBII_ERROR_NOT_SUPPORTED,
        TOBII_ERROR_NOT_AVAILABLE,
        TOBII_ERROR_CONNECTION_FAILED,
        TOBII_ERROR_TIMED_OUT,
        TOBII_ERROR_INVALID_PARAMETER,
        TOBII_ERROR_CALIBRATION_ALREADY_STARTED,
        TOBII_ERROR_CALIBRATION_NOT_STARTED,
        TOBII_ERROR_ALREADY_SUBSCRIBED,
        TOBII_ERROR_NOT_SUBSCRIBED,
        TOBII_ERROR_COULD_NOT_COMPUTE_CALIBRATION
    }

    /// <summary>
    /// The answer to each licence key handed to the library when a device is opened.
    /// </summary>
    public enum tobii_license_validation_result_t
    {
        TOBII_LICENSE_VALIDATION_RESULT_OK,
        TOBII_LICENSE_VALIDATION_RESULT_TAMPERED
    }

    public enum tobii_validity_t
    {
        TOBII_VALIDITY_INVALID,
        TOBII_VALIDITY_VALID
    }

    public enum tobii_log_level_t
    {
        TOBII_LOG_LEVEL_ERROR,
        TOBII_LOG_LEVEL_WARN,
        TOBII_LOG_LEVEL_INFO,
        TOBII_LOG_LEVEL_DEBUG
    }

    /// <summary>
    /// What a tracker may be asked whether it can do.
    /// </summary>
    public enum tobii_capability_t
    {
        TOBII_CAPABILITY_DISPLAY_AREA_WRITABLE
    }

    public enum tobii_calibration_point_status_t
    {
        TOBII_CALIBRATION_POINT_STATUS_FAILED_OR_INVALID,
        TOBII_CALIBRATION_POINT_STATUS_VALID_AND_USED_IN_CALIBRATION
    }

    public delegate void tobii_log_func_t(IntPtr log_context, tobii_log_level_t level, string text);

    public delegate void tobii_gaze_data_callback_t(ref tobii_gaze_data_t gaze_data, IntPtr user_data);

    /// <summary>
    /// The log sink the library writes its messages to.
    /// </summary>
    public struct tobii_custom_log_t
    {
        public IntPtr log_context;
        public tobii_log_func_t log_func;
    }

    public struct TobiiVector2
    {
        public float x;
        public float y;
    }

    public struct TobiiVector3
    {
        public float x;
        public float y;
        public float z;
    }

    public struct tobii_device_info_t
    {
        public string serial_number;
        public string model;
        public string generation;
        public string firmware_version;
    }

    /// <summary>
    /// Two corners of the volume in which the tracker sees eyes, in millimetres from the tracker (z is the distance).
    /// </summary>
    public struct tobii_track_box_t
    {
        public TobiiVector3 front_lower_left_xyz;
        public TobiiVector3 back_lower_left_xyz;
    }

    /// <summary>
    /// How the tracker is mounted: guides, width and angle, and its offsets, in millimetres and degrees.
    /// </summary>
    public struct tobii_geometry_mounting_t
    {
        public int guides;
        public float width_mm;
        public float angle_deg;
        public TobiiVector3 external_offset_mm_xyz;
        public TobiiVector3 internal_offset_mm_xyz;
    }

    /// <summary>
    /// The display's corners in millimetres in the tracker's coordinate system.
    /// </summary>
    public struct tobii_display_area_t
    {
        public TobiiVector3 top_left_mm_xyz;
        public TobiiVector3 top_right_mm_xyz;
        public TobiiVector3 bottom_left_mm_xyz;
    }

    /// <summary>
    /// One eye of a gaze sample.
    /// </summary>
    public struct tobii_gaze_data_eye_t
    {
        public tobii_validity_t gaze_origin_validity;
        public TobiiVector3 gaze_origin_from_eye_tracker_mm_xyz;
        public TobiiVector3 eye_position_in_track_box_normalized_xyz;
        public tobii_validity_t gaze_point_validity;
        public TobiiVector2 gaze_point_on_display_normalized_xy;
    }

    /// <summary>
    /// One gaze sample: when it was taken and what each eye did.
    /// </summary>
    public struct tobii_gaze_data_t
    {
        public long timestamp_system_us;
        public tobii_gaze_data_eye_t left;
        public tobii_gaze_data_eye_t right;
    }

    /// <summary>
    /// One point held in calibration data, with how well each eye was seen there.
    /// </summary>
    public struct tobii_calibration_point_data_t
    {
        public TobiiVector2 point_xy;
        public tobii_calibration_point_status_t left_status;
        public tobii_calibration_point_status_t right_status;
    }
}
