/*
 * An async, disposable store of tracker-to-monitor mappings. It can save a mapping with a
 * cancellation token, or look one up by tracker URL and physical monitor id.
 */
namespace Tobii.EyeX.Configuration.MonitorMapping
{
    using System;
    using System.Threading.Tasks;
    using System.Threading;

    using Common.EyeTrackerConnection;

    public interface IDisplaySetupStorage : IDisposable
    {
        Task<bool> TryStoreDisplaySetup(EyeTrackerToMonitorMapping monitorMapping, CancellationToken token);
        Task<EyeTrackerToMonitorMapping> TryGetDisplaySetupForEyeTrackerAndMonitor(EyeTrackerUrl eyeTrackerUrl, string physicalMonitorInstanceId);
    }
}
