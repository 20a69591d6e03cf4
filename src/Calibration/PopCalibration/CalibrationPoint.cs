/*
 * Holds one calibration target position with a calibrated flag and a failed-attempt count, which
 * start at false and zero and callers may change.
 */
namespace Tobii.EyeX.Configuration.Calibration.PopCalibration
{
    using Tobii.EyeX.Common.Mathematics;

    public class CalibrationPoint
    {
        public CalibrationPoint(Vector2 point)
        {
            this.Point = point;
            this.Calibrated = false;
            this.FailedAttempts = 0;
        }

        public Vector2 Point { get; private set; }

        public bool Calibrated { get; set; }

        public int FailedAttempts { get; set; }
    }
}
