/*
 * Smooths gaze points exponentially: the first sample is taken as it is, and each later one is
 * blended with the previous result by alpha.
 */
namespace Tobii.EyeX.Configuration.Calibration.PopCalibration
{
    using Tobii.EyeX.Common.Mathematics;

    public class ExponentialSmoothingFilter
    {
        private Vector2 _previousFiltered = Vector2.Zero;

        private Vector2 _previousRaw = Vector2.Zero;

        public Vector2 Current { get; private set; }

        public double LastUpdated { get; private set; }

        public void AddNewGazePoint(double timestamp, Vector2 gazePoint, double alpha)
        {
            if (_previousRaw == Vector2.Zero)
            {
                this.Current = gazePoint;
            }
            else
            {
                // Example: alpha 0.25, previous (0.4, 0.4), new (0.8, 0.8) gives (0.5, 0.5).
                this.Current = alpha * gazePoint + (1.0 - alpha) * _previousFiltered;
            }

            this.LastUpdated = timestamp;

            _previousRaw = gazePoint;
            _previousFiltered = this.Current;
        }
    }
}
