namespace Tobii.EyeX.Configuration.DisplayHandling
{
    using System;
    using Tobii.StreamEngine.Net;

    /// <summary>
    /// Works out where the display lies in the eye tracker's coordinates (millimeters, x to the
    /// right, y up, z towards the user) from the advanced mapping parameters:
    /// the middle of the display's bottom edge lies at the eye tracker to monitor offsets, measured
    /// from the tracker as it would stand untilted; the display leans back by its x-axis rotation
    /// about its bottom edge; the tracker is tilted by its x-axis rotation and turned by its y-axis
    /// rotation about its pivot, which the stand lifts by its height and moves forward by its
    /// length.
    /// </summary>
    public static class DisplayAreaFromAdvancedMappingParametersCalculator
    {
        public static DisplayArea CalculateDisplayArea(AdvancedMappingParameters parameters, EyeTrackerParameters eyeTrackerParameters)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }

            if (eyeTrackerParameters == null)
            {
                throw new ArgumentNullException("eyeTrackerParameters");
            }

            var halfWidth = parameters.MonitorWidth.AsMillimeters / 2;
            var height = parameters.MonitorHeight.AsMillimeters;
            var lean = parameters.MonitorXAxisRotation.AsRadians;
            var x = parameters.EyeTrackerToMonitorXOffset.AsMillimeters;
            var y = parameters.EyeTrackerToMonitorYOffset.AsMillimeters;
            var z = parameters.EyeTrackerToMonitorZOffset.AsMillimeters;

            // The top edge, leaning back: up by the height's share on y, away from the user on z.
            var topY = y + height * Math.Cos(lean);
            var topZ = z - height * Math.Sin(lean);

            var pivot = new[]
            {
                eyeTrackerParameters.Pivot.X,
                eyeTrackerParameters.Pivot.Y + eyeTrackerParameters.StandHeight.AsMillimeters,
                eyeTrackerParameters.Pivot.Z + eyeTrackerParameters.StandLength.AsMillimeters
            };
            var tilt = parameters.EyeTrackerXAxisRotation.AsRadians;
            var turn = parameters.EyeTrackerYAxisRotation.AsRadians;

            return new DisplayArea(
                ToEyeTracker(-halfWidth + x, topY, topZ, pivot, tilt, turn),
                ToEyeTracker(halfWidth + x, topY, topZ, pivot, tilt, turn),
                ToEyeTracker(-halfWidth + x, y, z, pivot, tilt, turn));
        }

        /// <summary>
        /// The point as the tilted and turned tracker sees it: the tracker's turn and tilt undone
        /// about the pivot.
        /// </summary>
        private static Point3D ToEyeTracker(double x, double y, double z, double[] pivot, double tilt, double turn)
        {
            var px = x - pivot[0];
            var py = y - pivot[1];
            var pz = z - pivot[2];

            // Undo the turn about the y axis.
            var cosTurn = Math.Cos(-turn);
            var sinTurn = Math.Sin(-turn);
            var tx = px * cosTurn + pz * sinTurn;
            var tz = -px * sinTurn + pz * cosTurn;

            // Undo the tilt about the x axis.
            var cosTilt = Math.Cos(-tilt);
            var sinTilt = Math.Sin(-tilt);
            var ty = py * cosTilt - tz * sinTilt;
            tz = py * sinTilt + tz * cosTilt;

            return new Point3D(tx + pivot[0], ty + pivot[1], tz + pivot[2]);
        }
    }
}
