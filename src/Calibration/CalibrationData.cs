/*
 * Pairs a calibration byte array, kept as the reference passed in, with its calibration point
 * count; only the count can be changed afterwards.
 */
namespace Tobii.EyeX.Configuration.Calibration
{
    public class CalibrationData
    {        
        public CalibrationData(byte[] data, int numberOfCalibrationPoints)
        {
            this.Calibration = data;
            this.NumberOfCalibrationPoints = numberOfCalibrationPoints;
        }

        public byte[] Calibration { get; private set; }
        
        public int NumberOfCalibrationPoints { get; set; }        
    }
}
