using System;

namespace Tobii.EyeX.Configuration.Calibration
{
    /// <summary>
    /// Contains the result of a calibration attempt in the Calibration feature
    /// </summary>
    public class CalibrationResultEventArgs : EventArgs
    {
        /// <summary>
        /// Either argument may be null; nothing here checks them.
        /// </summary>
        public CalibrationResultEventArgs(CalibrationResult result, CalibrationData calibrationData)
        {
            this.Result = result;
            this.CalibrationData = calibrationData;
        }

        /// <summary>
        /// The calibration data produced by the calibration attempt.
        /// </summary>
        public CalibrationData CalibrationData { get; private set; }

        /// <summary>
        /// The result of the calibration attempt.
        /// </summary>
        public CalibrationResult Result { get; private set; }
    }
}
