/*
 * Event data pairing raw calibration bytes with a CalibrationResult; the array reference is stored
 * as given, so the receiver sees the caller's array.
 */
using System;

namespace Tobii.EyeX.Configuration.Calibration
{
    public class CalibrationProcessEventArgs : EventArgs
    {
        public CalibrationProcessEventArgs(byte[] data, CalibrationResult result)
        {
            Calibration = data;
            Result = result;
        }

        public byte[] Calibration { get; private set; }
        public CalibrationResult Result { get; private set; }
    }
}
