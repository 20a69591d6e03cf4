using System;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Timers;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.TetConfig;

namespace Tobii.EyeX.Configuration
{
    /// <summary>
    /// A machine represents the actual machine and everything on it. This interface we can use to
    /// modify behavior on the machine, for example to faciliate testing.
    /// </summary>
    public interface IMachine : IDisposable
    {
        /// <summary>
        /// Native configuration calls go through this property, so tests can swap in a fake machine
        /// instead of calling the native library directly.
        /// </summary>
        ITetConfigNativeMethods TetConfigNativeMethods { get; }
        IVirtualScreen VirtualScreen { get; }
        IConnectedEyeTrackerFactory ConnectedEyeTrackerFactory { get; }
        /// <summary>
        /// Timers are created through this factory rather than directly, so timing can be
        /// controlled when the machine is replaced.
        /// </summary>
        ITimerFactory TimerFactory { get; }
        /// <summary>
        /// Background workers are created through this factory, so the work can be run otherwise
        /// when the machine is replaced.
        /// </summary>
        IBackgroundWorkerFactory BackgroundWorkerFactory { get; }
    }
}
