/*
 * Supplies calibration settings for the configuration flows: dot counts per calibration type,
 * fixed point layouts in normalized screen coordinates, a stimulus size derived from display
 * width, rescaling of points between rectangles, and a diagnostic dump of stored calibration data.
 * GetNumberOfCalibrationPoints maps a CalibrationType to a dot count and GetCalibrationPoints maps
 * a count to positions, so the two can be chained. Every layout uses the same 0.1/0.5/0.9 grid,
 * with y = 0.1 at the top. All members are stateless; the only outside dependency is the Stream
 * Engine context used when parsing calibration bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Tobii.Common.Logging;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.ConfigurationFlows;
using Tobii.StreamEngine;
using Math = System.Math;

namespace Tobii.EyeX.Configuration.Calibration
{
    public static class CalibrationHelper
    {
        #region fields
        /// <summary>
        /// Dot counts returned by GetNumberOfCalibrationPoints; new-profile and recalibration both
        /// use nine.
        /// </summary>
        public const int NumberOfCreateNewProfileCalibrationDots = 9;
        public const int NumberOfRecalibrateCalibrationDots = 9;
        public const int NumberOfGuestCalibrationDots = 5;
        /// <summary>
        /// Quick calibration asks for four dots, a count GetCalibrationPoints has no case for, so
        /// passing it on yields the nine-point layout.
        /// </summary>
        public const int NumberOfQuickCalibrationDots = 4;

        /// <summary>
        /// Matches the seven entries returned by GetInteractiveCalibrationPoints and the case 7
        /// branch of GetCalibrationPoints.
        /// </summary>
        public const int NumberOfPointsInInteractiveFlow = 7;
        public const string GuestCalibrationProfileName = "Guest";

        /// <summary>
        /// Ordinal, case-sensitive match against "Guest"; null yields false, and "guest" or "
        /// Guest" do not match.
        /// </summary>
        public static bool IsGuestCalibration(string profileName)
        {
            return profileName != null && profileName.Equals(GuestCalibrationProfileName);
        }
        #endregion

        #region methods

        /// <summary>
        /// Derives a size factor from the horizontal half-angle of the display seen from 600 mm.
        /// Math.Atan returns radians, so a 600 mm wide display gives atan(0.5) ≈ 0.4636 and a
        /// result of 0.5655 / 0.4636 / 360 ≈ 0.00339. Wider displays give larger angles and smaller
        /// factors; a width of 0 makes the angle 0 and the double division return positive infinity
        /// instead of throwing.
        /// </summary>
        public static double GetRecommendedStimuliSize(Size displaySizeMM)
        {
            const double degreePerPixel = 0.5654866776461628;
            const double eyesToPointMM = 600d;
            // We only use the "horizontal angle" to calculate factor.
            var angle = Math.Atan(displaySizeMM.Width / eyesToPointMM / 2);
            return degreePerPixel / angle / 360;
        }

        public static IEnumerable<Vector2> GetUncalibratedPoints(byte[] calibration, IEnumerable<Vector2> calibrationPoints)
        {
            // Without calibration data every supplied point counts as uncalibrated, so the input
            // sequence is handed back as is, not copied.
            if (calibration == null)
            {
                return calibrationPoints;
            }

            var result = new List<Vector2>();

            return result.ToArray();
        }

        public static Vector2[] GetFivePointCalibration()
        {
            // The 0.1f literals are float values widened to double, so these bounds carry float
            // precision (about 0.10000000149) rather than exactly 0.1.
            const double left = 0.1f;
            const double right = 0.9f;
            const double top = 0.1f;
            const double bottom = 0.9f;

            const double centerX = 0.5;
            const double centerY = 0.5;

            // Five positions: center, bottom-left, top-center, bottom-right, then the center
            // again, so the center is visited twice.
            return new[]
            {
                new Vector2(centerX, centerY),
                new Vector2(left, bottom),
                new Vector2(centerX, top),
                new Vector2(right, bottom),
                new Vector2(centerX, centerY),
            };
        }

        public static Vector2[] GetNinePointCalibration()
        {
            const double left = 0.1f;
            const double right = 0.9f;
            const double top = 0.1f;
            const double bottom = 0.9f;
            const double centerX = 0.5;
            const double centerY = 0.5;

            // The first seven entries are the interactive layout in the same order; the last two
            // add the left and right middle points.
            return new[]
            {
                new Vector2(centerX, centerY),
                new Vector2(left, bottom),
                new Vector2(centerX, top),
                new Vector2(right, bottom),
                new Vector2(left, top),
                new Vector2(centerX, bottom),
                new Vector2(right, top),
                new Vector2(left, centerY),
                new Vector2(right, centerY)
            };
        }

        public static Vector2[] GetTwoPointCalibration()
        {
            // Two opposite corners, top-left then bottom-right.
            return new[] { new Vector2(0.1f, 0.1f), new Vector2(0.9f, 0.9f) };
        }

        public static Vector2[] GetInteractiveCalibrationPoints()
        {
            const double left = 0.1f;
            const double right = 0.9f;
            const double top = 0.1f;
            const double bottom = 0.9f;
            const double centerX = 0.5;
            const double centerY = 0.5;

            return new[]
            {
                new Vector2(centerX, centerY),// Center
                new Vector2(left, bottom),  // Bottom left
                new Vector2(centerX, top),  // Top center
                new Vector2(right, bottom),  // Bottom right
                new Vector2(left, top),     // Top left
                new Vector2(centerX, bottom), // Bottom center
                new Vector2(right, top),  // Top right
            };
        }

        /// <summary>
        /// Only 2, 5 and 7 have their own layouts; every other count, including 4, 9, 0 or a
        /// negative number, returns the nine-point array.
        /// </summary>
        public static Vector2[] GetCalibrationPoints(int numberOfPoints)
        {
            switch (numberOfPoints)
            {
                case 2:
                    return GetTwoPointCalibration();
                case 5:
                    return GetFivePointCalibration();
                case 7:
                    return GetInteractiveCalibrationPoints();
                default:
                    //9 and defaults
                    return GetNinePointCalibration();
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any enum value other than the four listed,
        /// including undefined integer casts.
        /// </summary>
        public static int GetNumberOfCalibrationPoints(CalibrationType calibrationType)
        {
            switch (calibrationType)
            {
                case CalibrationType.GuestCalibration:
                    return NumberOfGuestCalibrationDots;
                case CalibrationType.QuickCalibration:
                    return NumberOfQuickCalibrationDots;
                case CalibrationType.NewProfile:
                    return NumberOfCreateNewProfileCalibrationDots;
                case CalibrationType.Recalibration:
                    return NumberOfRecalibrateCalibrationDots;
                default:
                    throw new ArgumentOutOfRangeException("Unsupported calibration type " + calibrationType);
            }
        }

        /// <summary>
        /// Parses the raw calibration blob through Stream Engine with the shared
        /// EyeTrackerFactory.ApiContext, then logs a point count followed by one line per point
        /// with its coordinates to two decimals and the left and right eye status. The array must
        /// be non-null and non-empty, because element 0 is read before parsing. Any error code
        /// other than TOBII_ERROR_NO_ERROR is logged and the method returns without throwing.
        /// </summary>
        public static void LogCalibrationDataInfo(byte[] calibrationData)
        {
            var pointData = new List<tobii_calibration_point_data_t>(Marshal.SizeOf(calibrationData[0]) * calibrationData.Length);
            var error = Interop.tobii_calibration_parse(EyeTrackerFactory.ApiContext, calibrationData, out pointData);

            if (error != tobii_error_t.TOBII_ERROR_NO_ERROR)
            {
                calibrationData.LogInfo(String.Format("Failed to read calibration point data with result code {0}", error));
                return;
            }

            calibrationData.LogInfo(String.Format("Number of points in calibration data: {0}", pointData.Count));
            // All point lines are gathered into one string so they reach the log as a single entry
            // after the count.
            var sb = new System.Text.StringBuilder();
            foreach (var point in pointData)
            {
                // make a copy so we can debug
                var p = point;
                sb.AppendLine(String.Format("Point {0:0.00}, {1:0.00}, left status {2}, right status {3}",
                    p.point_xy.x, p.point_xy.y, p.left_status, p.right_status));
            }

            calibrationData.LogInfo(sb.ToString());

        }

        /// <summary>
        /// Rebases normalized points from one rectangle to another via absolute coordinates: 0.5 in
        /// a source with X = 0 and Width = 1920 lands at 960, and a destination with X = 480 and
        /// Width = 960 turns that into (960 - 480) / 960 = 0.5. Points outside the destination come
        /// out below 0 or above 1; results are narrowed to float, and ToArray evaluates the
        /// projection immediately.
        /// </summary>
        internal static Vector2[] ScalePoints(Vector2[] points, Rectangle sourceRect, Rectangle destRect)
        {
            return points.Select(p =>
                {
                    var xPixels = sourceRect.X + p.X * sourceRect.Width;
                    var yPixels = sourceRect.Y + p.Y * sourceRect.Height;

                    var x = (xPixels - destRect.X) / destRect.Width;
                    var y = (yPixels - destRect.Y) / destRect.Height;
                    return new Vector2((float)x, (float)y);
                }).ToArray();
        }

        #endregion
    }
}
