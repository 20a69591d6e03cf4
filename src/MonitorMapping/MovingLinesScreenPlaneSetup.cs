/*
 * Relates two vertical line positions, normalized to screen width, to the monitor's physical size
 * and the tracker's horizontal offset. The gap between the lines stands for the eye tracker's
 * width. There are three entry points: centred lines derived from a width hint or a default,
 * explicit line positions, or a stored size and x offset converted into line positions. Each ends
 * by recomputing size and offset from the ordered lines, so a stored size and offset reproduce
 * themselves.
 */
using Tobii.Common.Logging;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common.DisplayHandling;

namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public class MovingLinesScreenPlaneSetup
    {
        /// <summary>
        /// Monitor width assumed when the caller gives no size hint.
        /// </summary>
        private readonly double DefaultMonitorWidthMillimeters = 376.3;
        public Size MonitorSizeMillimeters { get; private set; }
        public Vector3 ExternalOffsetMillimeters { get; private set; }
        public EyeTrackerSpecifications EyeTrackerSpecifications { get; private set; }
        public AspectRatio MonitorAspectRatio { get; private set; }
        public double LeftLineRelativePosition { get; private set; }
        public double RightLineRelativePosition { get; private set; }

        public MovingLinesScreenPlaneSetup(EyeTrackerSpecifications specifications, AspectRatio aspectRatio) : this(specifications, aspectRatio, null)
        {
        }

        public MovingLinesScreenPlaneSetup(EyeTrackerSpecifications specifications, AspectRatio aspectRatio, Size? monitorSizeHintMillimeters)
        {
            double monitorWidth;
            if (monitorSizeHintMillimeters.HasValue)
            {
                this.LogInfo(string.Format("Use width from monitor size hint {0}, {1}", monitorSizeHintMillimeters.Value.Width, monitorSizeHintMillimeters.Value.Height));
                monitorWidth = monitorSizeHintMillimeters.Value.Width;
            }
            else
            {
                this.LogInfo("No valid monitor size hint, use default width");
                monitorWidth = DefaultMonitorWidthMillimeters;
            }

            // A non-positive width falls back to a normalized tracker width of 0.2. Example: a 184
            // mm tracker with no hint gives 184 / 376.3 ≈ 0.489, so the lines sit at about 0.2555
            // and 0.7445.
            var eyeTrackerWidthNormalized = monitorWidth > 0.0
                ? specifications.EyeTrackerWidth / monitorWidth
                : 0.2;

            // The lines are centred on 0.5, so the computed external offset is zero and the
            // computed width equals the width used above.
            SetLinesRelativePosition(0.5 - eyeTrackerWidthNormalized / 2.0, 0.5 + eyeTrackerWidthNormalized / 2.0);
            EyeTrackerSpecifications = specifications;
            MonitorAspectRatio = aspectRatio;

            // If both lines are at the same position, the gap is zero and the double division
            // gives an infinite width and height.
            MonitorSizeMillimeters = ComputeMonitorSize(LeftLineRelativePosition, RightLineRelativePosition, specifications.EyeTrackerWidth, aspectRatio.Ratio);
            ExternalOffsetMillimeters = ComputeExternalOffsetMillimeters(LeftLineRelativePosition, RightLineRelativePosition, specifications.EyeTrackerWidth);
        }

        /// <summary>
        /// Should be used when constructing based on the moving lines. The moving lines guarantee a distance that matches the ET width, but the positions are normalized.
        /// This make it possible to compute the monitor width and height from the relative ET width.
        /// </summary>
        public MovingLinesScreenPlaneSetup(EyeTrackerSpecifications specifications, AspectRatio monitorAspectRatio, double leftLineRelativePosition, double rightLineRelativePosition)
        {
            SetLinesRelativePosition(leftLineRelativePosition, rightLineRelativePosition);
            EyeTrackerSpecifications = specifications;
            MonitorAspectRatio = monitorAspectRatio;

            MonitorSizeMillimeters = ComputeMonitorSize(LeftLineRelativePosition, RightLineRelativePosition, specifications.EyeTrackerWidth, monitorAspectRatio.Ratio);
            ExternalOffsetMillimeters = ComputeExternalOffsetMillimeters(LeftLineRelativePosition, RightLineRelativePosition, specifications.EyeTrackerWidth);
        }

        /// <summary>
        /// Should be used when constructing based on a mapping defined by a monitor size and a eyetracker offset to the monitor.
        /// </summary>
        public MovingLinesScreenPlaneSetup(EyeTrackerSpecifications specifications, AspectRatio monitorAspectRatio, Size monitorSizeMillimeters, double xOffsetMillimeters)
        {
            // Inverse of ComputeExternalOffsetMillimeters. Example: a 500 mm monitor, a 250 mm
            // tracker and a 50 mm offset give lines at 0.35 and 0.85. Those lines compute back to
            // a 500 mm width and a 50 mm offset.
            var leftPos = ComputeLeftLineNormalizedPosition(xOffsetMillimeters, specifications.EyeTrackerWidth,
                monitorSizeMillimeters.Width);
            var rightPos = ComputeRightLineNormalizedPosition(xOffsetMillimeters, specifications.EyeTrackerWidth,
                monitorSizeMillimeters.Width);
            SetLinesRelativePosition(leftPos, rightPos);
            EyeTrackerSpecifications = specifications;
            MonitorAspectRatio = monitorAspectRatio;

            MonitorSizeMillimeters = ComputeMonitorSize(LeftLineRelativePosition, RightLineRelativePosition, specifications.EyeTrackerWidth, monitorAspectRatio.Ratio);
            ExternalOffsetMillimeters = ComputeExternalOffsetMillimeters(LeftLineRelativePosition, RightLineRelativePosition, specifications.EyeTrackerWidth);
        }

        /// <summary>
        /// Keeps left at or below right, so the gap used as the normalized tracker width is never
        /// negative.
        /// </summary>
        private void SetLinesRelativePosition(double leftLinePosition, double rightLinePosition)
        {
            if (leftLinePosition > rightLinePosition)
            {
                // Swap places
                LeftLineRelativePosition = rightLinePosition;
                RightLineRelativePosition = leftLinePosition;
            }
            else
            {
                LeftLineRelativePosition = leftLinePosition;
                RightLineRelativePosition = rightLinePosition;
            }
        }

        private static double ComputeMonitorWidth(double leftLineNormalizedPosition, double rightLineNormalizedPosition, double eyeTrackerWidthMillimeters)
        {
            return ComputeMonitorWidth(rightLineNormalizedPosition - leftLineNormalizedPosition, eyeTrackerWidthMillimeters);
        }

        private static double ComputeMonitorWidth(double eyeTrackerWidthNormalized, double eyeTrackerWidthMillimeters)
        {
            // For example, a tracker 184 mm wide spanning 0.489 of the screen gives a monitor
            // width of about 376.3 mm.
            return eyeTrackerWidthMillimeters / eyeTrackerWidthNormalized;
        }

        private static Size ComputeMonitorSize(double leftLineNormalizedPosition, double rightLineNormalizedPosition, double eyeTrackerWidthMillimeters, double monitorAspectRatio)
        {
            var widthMillimeters = ComputeMonitorWidth(leftLineNormalizedPosition, rightLineNormalizedPosition, eyeTrackerWidthMillimeters);
            // Height is width divided by the ratio, so a ratio of 1.6 turns a width of 400 mm into
            // a height of 250 mm.
            var heightMillimeters = widthMillimeters / monitorAspectRatio;

            return new Size(widthMillimeters, heightMillimeters);
        }

        private static Vector3 ComputeExternalOffsetMillimeters(double leftLineNormalizedPosition,
            double rightLineNormalizedPosition, double eyeTrackerWidthMillimeters)
        {
            // Only X is set. It is positive when the lines' midpoint lies right of the screen
            // centre, scaled by the monitor width that the same lines imply.
            var monitorMidPointNormalized = (leftLineNormalizedPosition + rightLineNormalizedPosition) * 0.5;

            return new Vector3((monitorMidPointNormalized - 0.5) * ComputeMonitorWidth(leftLineNormalizedPosition, rightLineNormalizedPosition, eyeTrackerWidthMillimeters), 0.0, 0.0);
        }

        private static double ComputeLeftLineNormalizedPosition(double xOffsetMillimeters, double eyeTrackerWidthMillimeters, double monitorWidthMillimeters)
        {
            var eyeTrackerWidthNormalized = eyeTrackerWidthMillimeters / monitorWidthMillimeters;
            // The tracker's centre sits at 0.5 plus the offset as a fraction of monitor width. The
            // left line is half the normalized tracker width below that centre.
            return xOffsetMillimeters / monitorWidthMillimeters + 0.5 - eyeTrackerWidthNormalized * 0.5;
        }

        private static double ComputeRightLineNormalizedPosition(double xOffsetMillimeters, double eyeTrackerWidthMillimeters, double monitorWidthMillimeters)
        {
            var eyeTrackerWidthNormalized = eyeTrackerWidthMillimeters / monitorWidthMillimeters;
            // Same centre as the left line, plus half the normalized tracker width.
            return xOffsetMillimeters / monitorWidthMillimeters + 0.5 + eyeTrackerWidthNormalized * 0.5;
        }
    }
}
