namespace Tobii.EyeX.Configuration.Common.Statistics
{
    using System;
    using Tobii.Common.Logging;

    /// <summary>
    /// Sets up the recording of usage statistics for the application.
    /// </summary>
    public static class StatisticsHelper
    {
        /// <summary>
        /// The name that recorded events are filed under; empty until <see cref="Init"/> ran.
        /// </summary>
        internal static string ApplicationName { get; private set; } = string.Empty;

        /// <summary>
        /// Files the events of the recorder under the application's name.
        /// </summary>
        public static void Init(IStatisticsRecorder recorder, string applicationName)
        {
            if (recorder == null)
            {
                throw new ArgumentNullException(nameof(recorder));
            }

            ApplicationName = applicationName ?? string.Empty;
            typeof(StatisticsHelper).LogInfo("Statistics are recorded for " + ApplicationName);
        }
    }
}
