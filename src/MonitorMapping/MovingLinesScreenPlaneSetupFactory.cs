/*
 * Builds the moving-lines screen-plane setup for a monitor. It reuses the physical size from a
 * previous mapping when that mapping passes validation and has a determinable orientation.
 * Otherwise it estimates a setup from the monitor's pixel-bounds aspect ratio and an optional size
 * hint from the native layer. That hint is kept only if its aspect ratio matches the pixel bounds
 * within a 0.1 tolerance.
 */
using System;

using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.DisplayHandling;
using Tobii.EyeX.Configuration.TetConfig;

namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public class MovingLinesScreenPlaneSetupFactory : IMovingLinesScreenPlaneSetupFactory
    {
        private readonly ITetConfigNativeMethods _nativeMethods;

        public MovingLinesScreenPlaneSetupFactory(ITetConfigNativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        public MovingLinesScreenPlaneSetup CreateMovingLinesScreenPlaneSetup(string monitorInstanceId, CachedEyeTrackerData eyeTrackerData, EyeTrackerToMonitorMapping eyeTrackerToMonitorMapping)
        {
            // A null from the previous-mapping path falls through to estimation. Only estimation
            // needs monitorInstanceId, so a null id throws only when no valid previous mapping
            // exists.
            return GetSelectedScreenPlaneSetup(eyeTrackerData.EyeTrackerSpecifications, eyeTrackerToMonitorMapping) ??
                   EstimateMovingLinesScreenPlaneSetup(monitorInstanceId, eyeTrackerData.EyeTrackerSpecifications);
        }

        /// <summary>
        /// Rejects null mappings and sizes that are zero, negative, below epsilon or NaN.
        /// </summary>
        private static bool IsMappingValid(EyeTrackerToMonitorMapping monitorMapping)
        {
            if (monitorMapping == null)
            {
                return false;
            }
            if (monitorMapping.MonitorSizeMillimeters.Width < double.Epsilon || monitorMapping.MonitorSizeMillimeters.Height < double.Epsilon)
            {
                return false;
            }
            // This separate check is needed because NaN < double.Epsilon is false, so the check
            // above lets NaN through.
            if (double.IsNaN(monitorMapping.MonitorSizeMillimeters.Width) || double.IsNaN(monitorMapping.MonitorSizeMillimeters.Height))
            {
                return false;
            }
            return true;
        }


        private static MovingLinesScreenPlaneSetup GetSelectedScreenPlaneSetup(EyeTrackerSpecifications eyeTrackerSpecifications, EyeTrackerToMonitorMapping previousMapping)
        {
            if (eyeTrackerSpecifications == null || !IsMappingValid(previousMapping))
            {
                return null;
            }

            // The aspect ratio comes from the stored millimetre size. An Undetermined orientation
            // returns null, which sends the caller to estimation.
            var previousSizeAspectRatio = new AspectRatio(previousMapping.MonitorSizeMillimeters.Width, previousMapping.MonitorSizeMillimeters.Height);

            if (previousSizeAspectRatio.Orientation == MonitorOrientation.Undetermined)
            {
                return null;
            }

            // Only the X component of the stored external offset is passed to the setup.
            return new MovingLinesScreenPlaneSetup(eyeTrackerSpecifications, previousSizeAspectRatio, previousMapping.MonitorSizeMillimeters, previousMapping.ExternalOffsetMillimeters.X);

        }


        /// <summary>
        /// Returns null when the native layer has no hint, throws ConfigurationException, or
        /// reports a hint whose aspect ratio disagrees with the pixel bounds.
        /// </summary>
        private static Size? TryGetScreenSizeHint(string monitorInstanceId, ITetConfigNativeMethods nativeMethods)
        {
            // This bounds call sits outside the try, so its exceptions reach the caller.
            var screenBounds = nativeMethods.GetDisplayDeviceBounds(monitorInstanceId);
            nativeMethods?.LogInfo($"TryGetScreenSizeHint: screen bounds {screenBounds.Width}, {screenBounds.Height}");
            try
            {
                var screenSizeHint = nativeMethods.TryGetMonitorSizeHint(monitorInstanceId);
                if (!screenSizeHint.HasValue)
                {
                    return null;
                }
                nativeMethods.LogInfo($"TryGetScreenSizeHint: Screen Size Hint {screenSizeHint.Value.Width}, {screenSizeHint.Value.Height}");
                var screenSizeHintAspectRatio = new AspectRatio(screenSizeHint.Value.Width, screenSizeHint.Value.Height);
                var screenBoundsAspectRatio = new AspectRatio(screenBounds);
                nativeMethods.LogInfo($"TryGetScreenSizeHint: Screen Size Hint Aspect Ratio {screenSizeHintAspectRatio}, Real Aspect ratio {screenBoundsAspectRatio}");

                // The 0.1 tolerance goes to IsSameAspectRatio. A mismatching hint is dropped
                // rather than corrected.
                return screenSizeHintAspectRatio.IsSameAspectRatio(screenBoundsAspectRatio, 0.1) ? screenSizeHint : null;
            }
            catch (ConfigurationException)
            {
                return null;
            }

        }

        /// <summary>
        /// Throws ArgumentNullException for null specifications or monitor id, before any native
        /// call is made.
        /// </summary>
        private MovingLinesScreenPlaneSetup EstimateMovingLinesScreenPlaneSetup(string monitorInstanceId, EyeTrackerSpecifications eyeTrackerSpecifications)
        {
            if (eyeTrackerSpecifications == null)
            {
                throw new ArgumentNullException(nameof(eyeTrackerSpecifications));
            }
            if (monitorInstanceId == null)
            {
                throw new ArgumentNullException(nameof(monitorInstanceId));
            }

            var screenSizeHint = TryGetScreenSizeHint(monitorInstanceId, _nativeMethods);

            var screenBounds = _nativeMethods.GetDisplayDeviceBounds(monitorInstanceId);
            var screenAspectRatio = new AspectRatio(screenBounds);

            // screenSizeHint may be null here, and the setup then works from the pixel aspect
            // ratio alone.
            return new MovingLinesScreenPlaneSetup(eyeTrackerSpecifications, screenAspectRatio, screenSizeHint);
        }
    }
}
