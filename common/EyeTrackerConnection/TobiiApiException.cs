namespace Tobii.EyeX.Configuration.Common.EyeTrackerConnection
{
    using System;
    using System.Globalization;
    using Tobii.StreamEngine;

    /// <summary>
    /// A call of the eye tracker failed; <see cref="ResultCode"/> is the stream library's error.
    /// </summary>
    public class TobiiApiException : Exception
    {
        public TobiiApiException(tobii_error_t resultCode, string operation)
            : base(string.Format(CultureInfo.InvariantCulture, "{0} failed: {1}", operation, resultCode))
        {
            ResultCode = resultCode;
        }

        public tobii_error_t ResultCode { get; }
    }
}
