namespace Tobii.EyeX.Configuration.Common.Statistics
{
    using System;
    using System.Globalization;
    using Tobii.Common.Logging;

    /// <summary>
    /// Records each usage event to the log, under the application name that
    /// <see cref="StatisticsHelper.Init"/> set. Nothing is sent anywhere.
    /// </summary>
    public class StatisticRecorder : IStatisticsRecorder
    {
        public void Record(string eventName)
        {
            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Statistic [{0}] {1}", StatisticsHelper.ApplicationName, eventName));
        }

        public void Record(string eventName, object value)
        {
            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Statistic [{0}] {1} = {2}", StatisticsHelper.ApplicationName, eventName, Convert.ToString(value, CultureInfo.InvariantCulture)));
        }
    }
}
