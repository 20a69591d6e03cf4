namespace Tobii.EyeX.Configuration.Common.EyeTrackerConnection
{
    using System;
    using Tobii.StreamEngine;

    /// <summary>
    /// A connected eye tracker failed while it was sending data.
    /// </summary>
    public class EyeTrackerErrorEventArgs : EventArgs
    {
        public EyeTrackerErrorEventArgs(tobii_error_t resultCode, string message)
        {
            ResultCode = resultCode;
            Message = message;
        }

        public tobii_error_t ResultCode { get; }

        public string Message { get; }
    }
}
