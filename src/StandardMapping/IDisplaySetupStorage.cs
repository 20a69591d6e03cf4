/*
 * Declares a disposable, asynchronous store for eye tracker to monitor mappings. Mappings are
 * saved whole and read back by an eye tracker URI together with a physical monitor instance id.
 */
namespace Tobii.EyeX.Configuration.StandardMapping
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Tobii.EyeX.Config;

    public interface IDisplaySetupStorage : IDisposable
    {
        /// <summary>
        /// The bool result reports whether the mapping was stored.
        /// </summary>
        Task<bool> TryStoreDisplaySetup(EyeTrackerToMonitorMapping monitorMapping, CancellationToken token);

        Task<PhysicalMonitorInstanceId> TryGetMonitorInstanceId(Uri eyeTrackerUrl, CancellationToken token);

        Task<EyeTrackerToMonitorMapping> TryGetDisplaySetupForEyeTrackerAndMonitor(
            Uri eyeTrackerUrl,
            PhysicalMonitorInstanceId physicalMonitorInstanceId,
            CancellationToken token);
    }
}
