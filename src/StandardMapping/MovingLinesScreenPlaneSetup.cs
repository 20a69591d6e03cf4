/*
 * Models a setup in which two lines, placed at positions normalized to the monitor width with 0.5
 * at its center, mark where the eye tracker's ends sit on the screen. From the gap between the
 * lines and the tracker's physical width it derives the monitor width, the height through the
 * aspect ratio, and the tracker's horizontal offset from the monitor center. The three
 * constructors place the lines from a width guess, from given positions, or from a known size and
 * offset. Each then runs SetLinesRelativePosition before the shared computations, which read the
 * ordered positions, and the results stay fixed after construction.
 */
using Tobii.Common.Logging;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common.DisplayHandling;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class MovingLinesScreenPlaneSetup
    {
        /// <summary>
        /// Fallback monitor width in millimeters, used when no size hint is given.
        /// </summary>
        private readonly double DefaultMonitorWidthMillimeters = 376.3;

        public MovingLinesScreenPlaneSetup(EyeTrackerSpecifications specifications, AspectRatio aspectRatio) : this(specifications,
            aspectRatio, null)
        {
        }

        public MovingLinesScreenPlaneSetup(EyeTrackerSpecifications specifications, AspectRatio aspectRatio,
            Size? monitorSizeHintMillimeters)
        {
            // Use default width if monitorSizeHintMillimeters is null
            double width;
            if (monitorSizeHintMillimeters != null)
            {
                this.LogInfo(
                    $"Use width from monitor size hint {monitorSizeHintMillimeters.Value.Width}, {monitorSizeHintMillimeters.Value.Height}");

                width = monitorSizeHintMillimeters.Value.Width;
            }
            else
            {
                this.LogInfo("No valid monitor size hint, use default width");

                width = DefaultMonitorWidthMillimeters;
            }
            // delta is the tracker width as a fraction of the monitor width; for example, a 300 mm
            // tracker on the 376.3 mm default gives delta ≈ 0.797 and lines at ≈ 0.101 and ≈
            // 0.899. A hint width of zero or below falls back to delta 0.2.
            var delta = width > 0 ? specifications.EyeTrackerWidth / width : 0.2;
            SetLinesRelativePosition(0.5 - delta / 2, 0.5 + delta / 2);
            this.EyeTrackerSpecifications = specifications;
            this.MonitorAspectRatio = aspectRatio;
            // The computations read LeftLineRelativePosition and RightLineRelativePosition, so
            // SetLinesRelativePosition must run first; with a positive width the result comes back
            // to that width (300 / 0.797 ≈ 376.3), and with the 0.2 fallback the width is five
            // times the tracker width.
            MonitorSizeMillimeters = ComputeMonitorSize(LeftLineRelativePosition, RightLineRelativePosition,
                specifications.EyeTrackerWidth, aspectRatio.Ratio);
            ExternalOffsetMillimeters = ComputeExternalOffsetMillimeters(LeftLineRelativePosition,
                RightLineRelativePosition, specifications.EyeTrackerWidth);
        }

        public MovingLinesScreenPlaneSetup(EyeTrackerSpecifications specifications,
            AspectRatio monitorAspectRatio, double leftLineRelativePosition, double rightLineRelativePosition)
        {
            // Positions may arrive in either order and are swapped if needed; equal positions give
            // a zero gap, so the width becomes infinite or NaN through double division instead of
            // throwing.
            SetLinesRelativePosition(leftLineRelativePosition, rightLineRelativePosition);
            this.EyeTrackerSpecifications = specifications;
            this.MonitorAspectRatio = monitorAspectRatio;
            MonitorSizeMillimeters = ComputeMonitorSize(LeftLineRelativePosition, RightLineRelativePosition,
                specifications.EyeTrackerWidth, monitorAspectRatio.Ratio);
            ExternalOffsetMillimeters = ComputeExternalOffsetMillimeters(LeftLineRelativePosition,
                RightLineRelativePosition, specifications.EyeTrackerWidth);
        }

        public MovingLinesScreenPlaneSetup(EyeTrackerSpecifications specifications,
            AspectRatio monitorAspectRatio, Size monitorSizeMillimeters, double xOffsetMillimeters)
        {
            // The inverse of ComputeExternalOffsetMillimeters: a 500 mm monitor, a 250 mm tracker
            // and a 25 mm offset give lines at 0.3 and 0.8, which lead back to a midpoint of 0.55,
            // an offset of 25 mm and a width of 250 / 0.5 = 500 mm.
            var leftLineRelativePosition = ComputeLeftLineNormalizedPosition(xOffsetMillimeters,
                specifications.EyeTrackerWidth, monitorSizeMillimeters.Width);
            var rightLineRelativePosition = ComputeRightLineNormalizedPosition(xOffsetMillimeters,
                specifications.EyeTrackerWidth, monitorSizeMillimeters.Width);
            SetLinesRelativePosition(leftLineRelativePosition, rightLineRelativePosition);
            this.EyeTrackerSpecifications = specifications;
            this.MonitorAspectRatio = monitorAspectRatio;
            MonitorSizeMillimeters = ComputeMonitorSize(LeftLineRelativePosition, RightLineRelativePosition,
                specifications.EyeTrackerWidth, monitorAspectRatio.Ratio);
            ExternalOffsetMillimeters = ComputeExternalOffsetMillimeters(LeftLineRelativePosition,
                RightLineRelativePosition, specifications.EyeTrackerWidth);
        }

        public Size MonitorSizeMillimeters { get; private set; }

        public Vector3 ExternalOffsetMillimeters { get; private set; }

        public EyeTrackerSpecifications EyeTrackerSpecifications { get; private set; }

        public AspectRatio MonitorAspectRatio { get; private set; }

        public double LeftLineRelativePosition { get; private set; }

        public double RightLineRelativePosition { get; private set; }

        private void SetLinesRelativePosition(double leftLinePosition, double rightLinePosition)
        {
            // Keeps Left ≤ Right so the gap used as the divisor is never negative.
            if (leftLinePosition > rightLinePosition)
            {
                LeftLineRelativePosition = rightLinePosition;
                RightLineRelativePosition = leftLinePosition;
            }
            else
            {
                LeftLineRelativePosition = leftLinePosition;
                RightLineRelativePosition = rightLinePosition;
            }
        }

        private static double ComputeMonitorWidth(double leftLineNormalizedPosition, double rightLineNormalizedPosition,
            double eyeTrackerWidthMillimeters)
        {
            return ComputeMonitorWidth(rightLineNormalizedPosition - leftLineNormalizedPosition,
                eyeTrackerWidthMillimeters);
        }

        // eyeTrackerWidthNormalized is given as a decimal fraction between 0 and 1.
        private static double ComputeMonitorWidth(double eyeTrackerWidthNormalized, double eyeTrackerWidthMillimeters)
        {
            // Example: a 250 mm tracker spanning 0.5 of the screen gives a 500 mm monitor.
            return eyeTrackerWidthMillimeters / eyeTrackerWidthNormalized;
        }

        private static Size ComputeMonitorSize(double leftLineNormalizedPosition, double rightLineNormalizedPosition,
            double eyeTrackerWidthMillimeters, double monitorAspectRatio)
        {
            var monitorWidth = ComputeMonitorWidth(leftLineNormalizedPosition, rightLineNormalizedPosition,
                eyeTrackerWidthMillimeters);
            // Height is width divided by the aspect ratio; for example, 500 mm at a ratio of 1.6
            // gives 312.5 mm.
            var monitorHeight = monitorWidth / monitorAspectRatio;
            return new Size(monitorWidth, monitorHeight);
        }

        private static Vector3 ComputeExternalOffsetMillimeters(double leftLineNormalizedPosition,
            double rightLineNormalizedPosition, double eyeTrackerWidthMillimeters)
        {
            var linesMidpointNormalized = (leftLineNormalizedPosition + rightLineNormalizedPosition) * 0.5;
            // Zero when the lines are centered; the sign follows which side of 0.5 the midpoint
            // falls on.
            var offsetFromMonitorCenter = linesMidpointNormalized - 0.5;
            var monitorWidth = ComputeMonitorWidth(leftLineNormalizedPosition, rightLineNormalizedPosition,
                eyeTrackerWidthMillimeters);
            // Only X is derived; Y and Z are always zero in this setup.
            return new Vector3(offsetFromMonitorCenter * monitorWidth, 0, 0);
        }

        private static double ComputeLeftLineNormalizedPosition(double xOffsetMillimeters,
            double eyeTrackerWidthMillimeters, double monitorWidthMillimeters)
        {
            var eyeTrackerWidthNormalized = eyeTrackerWidthMillimeters / monitorWidthMillimeters;
            return xOffsetMillimeters / monitorWidthMillimeters + 0.5 - eyeTrackerWidthNormalized * 0.5;
        }

        private static double ComputeRightLineNormalizedPosition(double xOffsetMillimeters,
            double eyeTrackerWidthMillimeters,
            double monitorWidthMillimeters)
        {
            var eyeTrackerWidthNormalized = eyeTrackerWidthMillimeters / monitorWidthMillimeters;
            return xOffsetMillimeters / monitorWidthMillimeters + 0.5 + eyeTrackerWidthNormalized * 0.5;
        }
    }
}
