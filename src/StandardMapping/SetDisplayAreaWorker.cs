/*
 * Writes a display area to the eye tracker at a URL on a worker thread, making up to five attempts
 * one second apart. Each attempt opens a connection through the factory, writes the area and
 * disposes the connection. A null tracker or a TobiiApiException counts as a failed attempt and is
 * retried, while any other exception ends the work with false at once. The result is true as soon
 * as one attempt writes without error.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class SetDisplayAreaWorker : ISetDisplayAreaWorker
    {
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;

        public SetDisplayAreaWorker(IConnectedEyeTrackerFactory connectedEyeTrackerFactory)
        {
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
        }

        public Task<bool> TrySetDisplayArea(Uri eyeTrackerUrl, DisplayArea displayArea, CancellationToken cancellationToken)
        {
            // The token only keeps the task from starting; once running, the retry loop checks it
            // after each failed attempt.
            return Task.Run(() =>
            {
                return TryConnectAndSetDisplayArea(eyeTrackerUrl, displayArea, cancellationToken);
            }, cancellationToken);
        }

        private bool TryConnectAndSetDisplayArea(Uri eyeTrackerUrl, DisplayArea displayArea, CancellationToken cancellationToken)
        {
            var ok = true;
            const int retries = 5;
            for (int i = 0; i < retries; i++)
            {
                // Each attempt starts as a success, so a later attempt that writes the display
                // area returns true after earlier ones failed.
                ok = true;
                try
                {
                    using (var connectedEyeTracker =
                        _connectedEyeTrackerFactory.CreateConnectedEyeTracker(new EyeTrackerUrl(eyeTrackerUrl.OriginalString)))
                    {
                        if (connectedEyeTracker == null)
                        {
                            ok = false;
                        }

                        // This log line runs even when the tracker is null; the null-conditional
                        // call below then skips the write.
                        this.LogInfo(
                            string.Format(CultureInfo.InvariantCulture, "Write calculated display area to tracker UL {0}, UR {1}, LL {2}", displayArea.TopLeft, displayArea.TopRight, displayArea.BottomLeft));
                        connectedEyeTracker?.SetDisplayArea(displayArea);
                    }
                }
                catch (TobiiApiException ex)
                {
                    this.LogError(string.Format(CultureInfo.CurrentCulture,
                        "PageFlow: TobiiApiException occurred while saving display area to eyetracker with uri {0} '{1}'.", eyeTrackerUrl, ex));
                    ok = false;
                }
                catch (Exception ex)
                {
                    this.LogError("Failed to store display area " + ex);
                    // Exceptions other than TobiiApiException stop the retries immediately.
                    return false;
                }
                if (ok)
                {
                    return true;
                }

                // Cancellation after a failed attempt reports false: nothing was written.
                if (cancellationToken.IsCancellationRequested)
                {
                    return false;
                }
                // The pause also runs after the fifth failed attempt, before the method returns.
                Thread.Sleep(1000);
            }
            // Reached only when all five attempts failed, so ok is false here.
            return ok;
        }
    }
}
