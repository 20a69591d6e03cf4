/*
 * The whole desktop seen as a set of display devices, which are looked up by monitor instance id.
 * DisplaySettingsChanged reports layout changes, and the interface is disposable.
 */
namespace Tobii.EyeX.Configuration.DisplayHandling
{
    using System;
    using System.Collections.Generic;
    using Common.DisplayHandling;

    public interface IVirtualScreen : IDisposable
    {
        event EventHandler DisplaySettingsChanged;

        double AspectRatio { get; }
        IEnumerable<IDisplayDevice> AllSystemDisplayDevices { get; }
        int DisplayDevicesCount { get; }
        IEnumerable<DisplayDeviceViewInfo> NormalizedDisplayDeviceViewInfo { get; }
        IDisplayDevice PrimaryDisplayDevice { get; }

        void Init();
      
        PixelRect GetScreenBounds(string monitorInstanceId);
        
        IScreen FindScreen(string monitorInstanceId);
        IDisplayDevice FindDisplayDevice(string monitorInstanceId);

        /// <summary>
        /// These step to the display device after or before the one that holds the given monitor.
        /// </summary>
        IDisplayDevice GetNextDisplayDevice(string monitorInstanceId);
        IDisplayDevice GetPreviousDisplayDevice(string monitorInstanceId);

        /// <summary>
        /// Checks the given monitor's aspect ratio against the recommended one.
        /// </summary>
        bool MonitorHasRecommendedAspectRatio(string monitorInstanceId);
    }
}
