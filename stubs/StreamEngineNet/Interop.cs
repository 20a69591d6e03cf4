// Stand-in for the device maker's .NET stream library, which cannot be had: its calls, on the same simulated tracker as the raw library's stand-in.
namespace Tobii.StreamEngine.Net
{
    using System.Collections.Generic;

    /// <summary>
    /// The library's calls that are not made on an open tracker.
    /// </summary>
    public static class Interop
    {
        /// <summary>
        /// The addresses of the trackers that answer now (see <see cref="SimulatedEyeTracker"/>).
        /// </summary>
        public static ApiResult ListDevices(out List<string> urls)
        {
            urls = SimulatedEyeTracker.ListUrls();
            EyeTrackerFactory.Log(LogLevel.Debug, "Found " + urls.Count + " eye tracker(s)");
            return ApiResult.Success;
        }
    }
}
