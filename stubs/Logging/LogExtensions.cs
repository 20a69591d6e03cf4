// Stand-in for the device maker's logging library, which cannot be had.
// The extension methods write to System.Diagnostics.Trace.
namespace Tobii.Common.Logging
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Logging extension methods: each line names its level and the type of the object that logs it.
    /// </summary>
    public static class LogExtensions
    {
        public static void LogDebug(this object source, string message)
        {
            Write("DEBUG", source, message);
        }

        public static void LogInfo(this object source, string message)
        {
            Write("INFO", source, message);
        }

        public static void LogWarning(this object source, string message)
        {
            Write("WARNING", source, message);
        }

        public static void LogError(this object source, string message)
        {
            Write("ERROR", source, message);
        }

        public static void LogError(this object source, string message, Exception exception)
        {
            Write("ERROR", source, message + Environment.NewLine + exception);
        }

        private static void Write(string level, object source, string message)
        {
            var sourceName = source == null ? "-" : (source as Type ?? source.GetType()).Name;
            Trace.WriteLine(string.Format("{0:O} [{1}] {2}: {3}", DateTime.Now, level, sourceName, message));
        }
    }
}
