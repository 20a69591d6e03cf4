/*
 * Maps a model hint string to eye tracker specifications.
 */
namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public interface IEyeTrackerSpecificationsProvider
    {
        EyeTrackerSpecifications GetSpecifications(string eyeTrackerModelHint);
    }
}
