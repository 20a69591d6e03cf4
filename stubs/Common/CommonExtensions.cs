// Stand-in for the device maker's shared helper library, which cannot be had.
// Real computations: the display-setup and calibration decisions use them.
namespace Tobii.EyeX.Common.Extensions
{
    using System;
    using Tobii.Common.Logging;

    /// <summary>
    /// Tolerant comparisons of floating-point values.
    /// </summary>
    public static class DoubleExtensions
    {
        /// <summary>The tolerance used when none is given.</summary>
        public const double DefaultTolerance = 1e-6;

        public static bool IsCloseTo(this double value, double other, double tolerance = DefaultTolerance)
        {
            return Math.Abs(value - other) <= tolerance;
        }

        public static bool IsCloseToZero(this double value, double tolerance = DefaultTolerance)
        {
            return value.IsCloseTo(0, tolerance);
        }
    }

    /// <summary>
    /// The logging extension methods of this library; generic so that they do not clash with
    /// the logging library's for files that import both.
    /// </summary>
    public static class LoggingExtensions
    {
        public static void LogDebug<T>(this T source, string message)
        {
            LogExtensions.LogDebug(source, message);
        }

        public static void LogInfo<T>(this T source, string message)
        {
            LogExtensions.LogInfo(source, message);
        }

        public static void LogWarning<T>(this T source, string message)
        {
            LogExtensions.LogWarning(source, message);
        }

        public static void LogError<T>(this T source, string message)
        {
            LogExtensions.LogError(source, message);
        }

        public static void LogError<T>(this T source, string message, Exception exception)
        {
            LogExtensions.LogError(source, message, exception);
        }
    }
}

namespace Tobii.EyeX.Common.Extensions
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Runs an action on each item of a sequence, in order.
    /// </summary>
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }

    /// <summary>
    /// The native handle of a WPF window (kept apart so that the classes above load where WPF
    /// cannot).
    /// </summary>
    public static class WindowExtensions
    {
        public static IntPtr GetHandle(this System.Windows.Window window)
        {
            return new System.Windows.Interop.WindowInteropHelper(window).Handle;
        }
    }
}
