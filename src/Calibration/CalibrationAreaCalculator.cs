using System;

using Tobii.EyeX.Common.Mathematics;

namespace Tobii.EyeX.Configuration.Calibration
{
    public static class CalibrationAreaCalculator
    {
        /// <summary>
        /// Calculates a calibration area that is either the given screenbounds or some area with the same aspect ratio calculated from the monitor size in mm.
        /// </summary>
        /// <param name="screenBounds">The screenbound </param>
        /// <param name="monitorSizeMM">The monitor size of the current display in mm.</param>
        /// <param name="acceptedToleranceMM">How much is the screen diagonal allowed to vary from being a bit more than 27 inches to still use the whole display.</param>
        public static Rectangle GetCalibrationAreaInPixelsFromMonitorSize(Rectangle screenBounds, Size monitorSizeMM, double acceptedToleranceMM = 10)
        {
            // Diagonal from width and height. Example: 600 by 340 mm gives about 689.6 mm.
            var screenBoundsDiagonalMM =
                Math.Sqrt(Math.Pow(monitorSizeMM.Width, 2) + Math.Pow(monitorSizeMM.Height, 2));

            // Check if the latest calculated diagonal length is smaller than the desired
            if (screenBoundsDiagonalMM - MaxCalibrationDisplayDiagonalMM < acceptedToleranceMM)
            {
                return screenBounds;
            }

            // Pixels per millimetre in each direction, used to turn the maximum millimetre size
            // back into pixels.
            var xMultiple = screenBounds.Width / monitorSizeMM.Width;
            var yMultiple = screenBounds.Height / monitorSizeMM.Height;
            var scaledSize = new Size(
                xMultiple * MaxCalibrationDisplaySizeMm.Width,
                yMultiple * MaxCalibrationDisplaySizeMm.Height);

            // The scaled area is centred and clamped to the screen. Example: width 2560 px over
            // 700 mm gives about 3.66 px/mm, so 600 mm is about 2194 px, offset (2560-2194)/2 =
            // 183.
            var dx = screenBounds.X + (screenBounds.Width <= scaledSize.Width ? 0 : (screenBounds.Width - scaledSize.Width) / 2);
            var dy = screenBounds.Y + (screenBounds.Height <= scaledSize.Height ? 0 : (screenBounds.Height - scaledSize.Height) / 2);
            var width = Math.Min(screenBounds.Width, scaledSize.Width);
            var height = Math.Min(screenBounds.Height, scaledSize.Height);

            return new Rectangle(
                dx,
                dy,
                width,
                height);
        }

        public static Size CalculateMonitorSizeInMMFromDisplayArea(Parallelogram3 displayArea)
        {
            // Width is the X difference only, while height is the full 3D edge length, so a tilted
            // top edge under-reports the width.
            var width = displayArea.TopRight.X - displayArea.TopLeft.X;
            var height = (displayArea.TopLeft - displayArea.BottomLeft).Length();
            return new Size(width, height);
        }


        // Some monitors are very large and quite close to the eyes and andtherefore the 
        // possible tracking area is much larger than the screen we want to calibrate to
        private static readonly Size MaxCalibrationDisplaySizeMm = new Size(600, 340);
        private const double MaxCalibrationDisplayDiagonalMM = 690;
    }
}
