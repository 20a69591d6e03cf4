using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.DisplayHandling;

namespace Tobii.EyeX.Configuration.DisplayHandling
{
    /// <summary>
    /// A monitor in our virtual screen where an eye tracker is connected
    /// </summary>
    public class TetScreen : IScreen
    {
        /// <summary>
        /// TetScreen constructor.
        /// </summary>
        public TetScreen(string monitorInstanceId, AspectRatio nativeAspectRatio, PixelRect bounds, int monitorIndex)
        {
            MonitorInstanceId = monitorInstanceId;
            NativeAspectRatio = nativeAspectRatio;
            Bounds = bounds;
            // MonitorIndex counts across all display devices in enumeration order, including
            // monitors that failed to load, so gaps are possible.
            MonitorIndex = monitorIndex;
        }

        #region Implementation of IScreen

        /// <summary>
        /// Gets the bounds in PhysicalPixels of the monitor in the virtual screen.
        /// </summary>
        /// <returns>The bounds in PhysicalPixels of the monitor in the virtual screen.</returns>
        public PixelRect Bounds { get; private set; }

        /// <summary>
        /// Gets the aspect ratio of the monitor.
        /// </summary>
        public AspectRatio NativeAspectRatio { get; private set; }

        /// <summary>
        /// Gets the monitor instance identifier of the monitor returned from the EyeX Engine.
        /// </summary>
        /// <returns>The monitor instance identifier identifying the monitor.</returns>
        public string MonitorInstanceId { get; private set; }

        /// <summary>
        /// Gets the monitor index of this monitor.
        /// </summary>
        /// <returns>The index identifying the monitor.</returns>
        public int MonitorIndex { get; private set; }
        #endregion
    }
}
