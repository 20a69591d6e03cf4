namespace Tobii.EyeX.Configuration.Common.EyeTrackerConnection
{
    /// <summary>
    /// Opens eye trackers.
    /// </summary>
    public interface IConnectedEyeTrackerFactory
    {
        /// <summary>
        /// Opens the tracker at the URL; throws <see cref="TobiiApiException"/> when it cannot.
        /// </summary>
        IConnectedEyeTracker CreateConnectedEyeTracker(EyeTrackerUrl url);
    }
}
