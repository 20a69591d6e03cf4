/*
 * Builds a moving-lines screen-plane setup from a monitor id, the loaded tracker data and a
 * tracker-to-monitor mapping.
 */
namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public interface IMovingLinesScreenPlaneSetupFactory
    {
        MovingLinesScreenPlaneSetup CreateMovingLinesScreenPlaneSetup(string monitorInstanceId, CachedEyeTrackerData eyeTrackerData,
            EyeTrackerToMonitorMapping eyeTrackerToMonitorMapping);
    }
}
