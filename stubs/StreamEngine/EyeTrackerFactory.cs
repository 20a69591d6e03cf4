// Stand-in for the device maker's raw stream library: the process-wide API context.
namespace Tobii.StreamEngine
{
    using System;

    /// <summary>
    /// Holds the one API context of the process, created by <see cref="Init"/> with the program's log sink.
    /// </summary>
    public static class EyeTrackerFactory
    {
        private static readonly object Lock = new object();
        private static IntPtr _apiContext;

        /// <summary>
        /// The API context (zero before <see cref="Init"/>).
        /// </summary>
        public static IntPtr ApiContext
        {
            get { lock (Lock) { return _apiContext; } }
        }

        /// <summary>
        /// Creates the API context; a second call replaces it, with the new log sink.
        /// </summary>
        public static void Init(tobii_custom_log_t customLog)
        {
            lock (Lock)
            {
                if (_apiContext != IntPtr.Zero)
                {
                    Interop.tobii_api_destroy(_apiContext);
                }

                Interop.tobii_api_create(out _apiContext, customLog);
            }
        }
    }
}
