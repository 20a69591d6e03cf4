/*
 * Declares an asynchronous, cancellable worker that applies a DisplayArea to the eye tracker at a
 * given URI and reports the outcome as a bool.
 */
namespace Tobii.EyeX.Configuration.StandardMapping
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Tobii.StreamEngine.Net;

    public interface ISetDisplayAreaWorker
    {
        Task<bool> TrySetDisplayArea(Uri eyeTrackerUrl, DisplayArea displayArea, CancellationToken cancellationToken);
    }
}
