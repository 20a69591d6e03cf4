/*
 * Declares a disposable, cancellable asynchronous loader of cached eye tracker data for one eye
 * tracker URI.
 */
namespace Tobii.EyeX.Configuration.StandardMapping
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface IEyeTrackerDataLoader : IDisposable
    {
        Task<CachedEyeTrackerData> LoadEyeTrackerData(Uri url, CancellationToken cancellationToken);
    }
}
