/*
 * Checks that, when the monitor kind reported by HawkMonitorExists is connected, the connected
 * tracker is found inside a monitor. MonitorHardwareInfo answers both questions through the native
 * configuration methods, and HawkMonitorValidator logs both answers along with the verdict.
 */
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.TetConfig;

namespace Tobii.EyeX.Configuration.HardwareTest
{
    public class HawkMonitorValidator : IHardwareValidator
    {
        private readonly IMonitorHardwareInfo _monitorHardwareInfo;

        public HawkMonitorValidator(IMonitorHardwareInfo monitorHardwareInfo)
        {
            _monitorHardwareInfo = monitorHardwareInfo;
        }

        public bool Validate(EyeTrackerUrl connectedEyeTrackerUri)
        {
            bool hawkMonitorExists = _monitorHardwareInfo.HawkMonitorExists();
            bool monitorWithBuiltInTrackerExists = _monitorHardwareInfo.MonitorWithBuiltInTrackerExists(connectedEyeTrackerUri);
            
            // Valid when no such monitor is present, or when the tracker is found in one. Only the
            // case of a present monitor with no containing tracker fails.
            bool valid = !hawkMonitorExists || monitorWithBuiltInTrackerExists;
            this.LogInfo($"Maverick monitor hardware valid: {valid}, monitor identified: {hawkMonitorExists} , built in tracker identified: {monitorWithBuiltInTrackerExists}");
            return valid;
        }

        public string ValidationFailText => "Wrong tracker identificator in Maverick-monitor";
    }

    

    public class MonitorHardwareInfo : IMonitorHardwareInfo
    {
        private readonly ITetConfigNativeMethods _tetConfigNativeMethods;

        public MonitorHardwareInfo(ITetConfigNativeMethods tetConfigNativeMethods)
        {
            _tetConfigNativeMethods = tetConfigNativeMethods;
        }

        public bool HawkMonitorExists()
        {
            return _tetConfigNativeMethods.IsHawkMonitorConnected();
        }
        
        public bool MonitorWithBuiltInTrackerExists(EyeTrackerUrl uri)
        {
            // A null URL counts as no built-in tracker and never reaches the native call.
            return uri != null && _tetConfigNativeMethods.GetMonitorThatContainsTracker(uri) != null;
        }
    }
}
