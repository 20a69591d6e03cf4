// Stand-in for the device maker's .NET stream library, which cannot be had: the library's start.
namespace Tobii.StreamEngine.Net
{
    /// <summary>
    /// Starts the library with the program's log sink.
    /// </summary>
    public static class EyeTrackerFactory
    {
        private static readonly object Lock = new object();
        private static CustomLog _customLog;

        /// <summary>
        /// Sets the log sink the library writes to; a second call replaces it.
        /// </summary>
        public static void Init(CustomLog customLog)
        {
            lock (Lock)
            {
                _customLog = customLog;
            }
        }

        internal static void Log(LogLevel level, string text)
        {
            CustomLog customLog;
            lock (Lock)
            {
                customLog = _customLog;
            }

            customLog?.LogCallback?.Invoke(customLog.LogContext, level, text);
        }
    }
}
