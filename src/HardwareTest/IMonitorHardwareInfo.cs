/*
 * Reports whether a Hawk monitor, or a monitor with the given tracker built in, exists.
 */
namespace Tobii.EyeX.Configuration.HardwareTest
{
    using Common.EyeTrackerConnection;

    public interface IMonitorHardwareInfo
    {
        bool HawkMonitorExists();
        bool MonitorWithBuiltInTrackerExists(EyeTrackerUrl uri);
    }
}
