/*
 * Declares a synchronous factory that combines a monitor instance id, cached eye tracker data and
 * a tracker-to-monitor mapping into one moving-lines screen plane setup.
 */
namespace Tobii.EyeX.Configuration.StandardMapping
{
    using Tobii.EyeX.Config;

    public interface IMovingLinesScreenPlaneSetupFactory
    {
        MovingLinesScreenPlaneSetup CreateMovingLinesScreenPlaneSetup(
            PhysicalMonitorInstanceId monitorInstanceId,
            CachedEyeTrackerData eyeTrackerData,
            EyeTrackerToMonitorMapping eyeTrackerToMonitorMapping);
    }
}
