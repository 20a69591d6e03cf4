/*
 * Immutable record pairing a timestamp with the index of the focused point.
 */
namespace Tobii.EyeX.Configuration.Calibration.PopCalibration
{
    public class FocusedCalibrationPoint
    {
        public FocusedCalibrationPoint(double timestamp, int focusedPoint)
        {
            this.Timestamp = timestamp;
            this.FocusedPoint = focusedPoint;
        }

        public double Timestamp { get; private set; }

        public int FocusedPoint { get; private set; }
    }
}
