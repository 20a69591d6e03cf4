/*
 * Loads cached data for one eye tracker asynchronously, taking a cancellation token; the loader is
 * disposable.
 */
namespace Tobii.EyeX.Configuration.MonitorMapping
{
    using Common.EyeTrackerConnection;

    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IEyeTrackerDataLoader : IDisposable
    {
        Task<CachedEyeTrackerData> LoadEyeTrackerData(EyeTrackerUrl url, CancellationToken cancellationToken);
    }
}
