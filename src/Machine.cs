/*
 * Bundles the services that configuration code shares: native configuration calls, the virtual
 * screen, and factories for tracker connections, timers and background workers. The mapping model
 * takes its services from these properties when it is constructed.
 */
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common.Timers;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.TetConfig;

namespace Tobii.EyeX.Configuration
{
    public class Machine : DisposableBase, IMachine
    {
        public ITetConfigNativeMethods TetConfigNativeMethods { get; set; }
        public IVirtualScreen VirtualScreen { get; set; }
        public IConnectedEyeTrackerFactory ConnectedEyeTrackerFactory { get; set; }
        public ITimerFactory TimerFactory { get; set; }
        public IBackgroundWorkerFactory BackgroundWorkerFactory { get; set; }

        protected override void Dispose(bool disposeManaged)
        {
            // Only the virtual screen is released here, and only during managed disposal when one
            // is set.
            if (!disposeManaged || VirtualScreen == null) return;

            VirtualScreen.Dispose();
        }
    }
}
