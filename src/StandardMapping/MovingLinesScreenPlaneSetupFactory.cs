/*
 * Builds the MovingLinesScreenPlaneSetup for a monitor and eye tracker. It first reuses the
 * previous mapping when specifications are present, the stored size is positive and not NaN, and
 * its orientation can be determined; the setup is then rebuilt from that size and the stored X
 * offset. Otherwise it estimates from the monitor: its pixel bounds give the aspect ratio, and the
 * native size hint supplies the width only when its aspect ratio agrees with the bounds within
 * 0.1. Without a usable hint the setup falls back to its default width.
 */
using System;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.DisplayHandling;
using Tobii.EyeX.Configuration.TetConfig;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class MovingLinesScreenPlaneSetupFactory : IMovingLinesScreenPlaneSetupFactory
    {
        private readonly ITetConfigNativeMethods _nativeMethods;

        public MovingLinesScreenPlaneSetupFactory(ITetConfigNativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        public MovingLinesScreenPlaneSetup CreateMovingLinesScreenPlaneSetup(PhysicalMonitorInstanceId monitorInstanceId,
            CachedEyeTrackerData eyeTrackerData, EyeTrackerToMonitorMapping eyeTrackerToMonitorMapping)
        {
            // If the specifications are null, the first call gives null and the estimate throws
            // ArgumentNullException, so callers need specifications for either path.
            return GetSelectedScreenPlaneSetup(eyeTrackerData.EyeTrackerSpecifications, eyeTrackerToMonitorMapping) ??
                   EstimateMovingLinesScreenPlaneSetup(monitorInstanceId, eyeTrackerData.EyeTrackerSpecifications);
        }

        private static bool IsMappingValid(EyeTrackerToMonitorMapping monitorMapping)
        {
            if (monitorMapping == null)
            {
                return false;
            }
            // Comparing with double.Epsilon rejects zero and negative sizes; NaN is checked
            // separately because every comparison with NaN is false.
            if (monitorMapping.MonitorSizeMillimeters.Width < double.Epsilon ||
                monitorMapping.MonitorSizeMillimeters.Height < double.Epsilon)
            {
                return false;
            }
            if (double.IsNaN(monitorMapping.MonitorSizeMillimeters.Width) ||
                double.IsNaN(monitorMapping.MonitorSizeMillimeters.Height))
            {
                return false;
            }
            return true;
        }

        private static MovingLinesScreenPlaneSetup GetSelectedScreenPlaneSetup(EyeTrackerSpecifications eyeTrackerSpecifications,
            EyeTrackerToMonitorMapping previousMapping)
        {
            if (eyeTrackerSpecifications == null || !IsMappingValid(previousMapping))
            {
                return null;
            }
            
            var aspectRatio = new AspectRatio(previousMapping.MonitorSizeMillimeters.Width,
                    previousMapping.MonitorSizeMillimeters.Height);

            // A size whose orientation can't be determined falls through to estimation.
            if (aspectRatio.Orientation == MonitorOrientation.Undetermined)
            {
                return null;
            }

            // Only the stored X offset is reused; the Y and Z offsets are recomputed as zero.
            return new MovingLinesScreenPlaneSetup(eyeTrackerSpecifications, aspectRatio,
                previousMapping.MonitorSizeMillimeters, previousMapping.ExternalOffsetMillimeters.X);
        }

        private static Size? TryGetScreenSizeHint(PhysicalMonitorInstanceId monitorInstanceId, ITetConfigNativeMethods nativeMethods)
        {
            // The bounds call sits outside the try, so its exceptions reach the caller; only a
            // ConfigurationException thrown inside the try is swallowed and turned into null.
            var bounds = nativeMethods.GetDisplayDeviceBounds(monitorInstanceId);
            nativeMethods?.LogInfo($"TryGetScreenSizeHint: screen bounds {bounds.Width}, {bounds.Height}");
            try
            {
                var screenSizeHint = nativeMethods.TryGetMonitorSizeHint(monitorInstanceId);
                if (screenSizeHint == null)
                {
                    return null;
                }
                nativeMethods?.LogInfo($"TryGetScreenSizeHint: Screen Size Hint {screenSizeHint.Value.Width}, {screenSizeHint.Value.Height}");
                
                var screenHintAspectRatio = new AspectRatio(screenSizeHint.Value.Width, screenSizeHint.Value.Height);
                var screenAspectRatio = new AspectRatio(bounds);
                nativeMethods?.LogInfo($"TryGetScreenSizeHint: Screen Size Hint Aspect Ratio {screenHintAspectRatio}, Real Aspect ratio {screenAspectRatio}");
                // A hint whose aspect ratio differs from the pixel bounds beyond the 0.1 tolerance
                // passed to IsSameAspectRatio is discarded.
                if (!screenHintAspectRatio.IsSameAspectRatio(screenAspectRatio, 0.1))
                {
                    return null;
                }

                return screenSizeHint;
            }
            catch (ConfigurationException)
            {
            }
            return null;
        }

        private MovingLinesScreenPlaneSetup EstimateMovingLinesScreenPlaneSetup(PhysicalMonitorInstanceId monitorInstanceId,
            EyeTrackerSpecifications eyeTrackerSpecifications)
        {
            if (eyeTrackerSpecifications == null)
            {
                throw new ArgumentNullException("eyeTrackerSpecifications");
            }

            if (monitorInstanceId == null)
            {
                throw new ArgumentNullException("monitorInstanceId");
            }

            var screenSizeMillimeters = TryGetScreenSizeHint(monitorInstanceId, _nativeMethods);

            // The aspect ratio always comes from the pixel bounds, even when a millimeter hint was
            // accepted.
            var screenBoundsPixels = _nativeMethods.GetDisplayDeviceBounds(monitorInstanceId);
            var aspectRatio = new AspectRatio(screenBoundsPixels);

            // A null hint makes the setup use its 376.3 mm default width.
            return new MovingLinesScreenPlaneSetup(eyeTrackerSpecifications, aspectRatio,
                screenSizeMillimeters);
        }
    }
}
