namespace Tobii.EyeX.Configuration.Common.Statistics
{
    /// <summary>
    /// Records usage events of the program.
    /// </summary>
    public interface IStatisticsRecorder
    {
        void Record(string eventName);

        void Record(string eventName, object value);
    }
}
