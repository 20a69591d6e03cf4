/*
 * Wraps a point array; Count reads its length, and GetAllPoints returns the same array instance,
 * not a copy.
 */
namespace Tobii.EyeX.Configuration.Calibration.ViewModels
{
    using Tobii.EyeX.Common.Mathematics;

    public class CalibrationPoints
    {
        private readonly Vector2[] _points;

        public CalibrationPoints(Vector2[] points)
        {
            _points = points;
        }

        public int Count
        {
            get
            {
                return _points.Length;
            }
        }

        public Vector2[] GetAllPoints()
        {
            return _points;
        }
    }
}
