namespace Tobii.EyeX.Configuration.TetConfig
{
    using Common.DisplayHandling;
    using Common.EyeTrackerConnection;

    public interface ITetConfigNativeMethods
    {
        PixelRect GetDisplayDeviceBounds(string monitorInstanceId);
        string GetDisplayDeviceName(int index);
        string GetMonitorDeviceName(string displayDeviceName, int index);
        string GetMonitorByDeviceName(string monitorDeviceName);
        bool MonitorIsRemovable(string monitorInstanceId);
        EyeX.Common.Mathematics.Size? TryGetMonitorSizeHint(string monitorInstanceId);
        PixelSize GetNativeResolution(string monitorInstanceId);
        string GetMonitorThatContainsTracker(EyeTrackerUrl eyeTrackerUri);
        bool IsHawkMonitorConnected();
    }
}
