/*
 * Declares a synchronous lookup of eye tracker specifications from a model hint string, plus an
 * enumeration of six models.
 */
namespace Tobii.EyeX.Configuration.StandardMapping
{
    public interface IEyeTrackerSpecificationsProvider
    {
        EyeTrackerSpecifications GetSpecifications(string eyeTrackerModelHint);
    }

    public enum EyeTrackerModel
    {
        H5, G6Small, G6Large, EyeMobilePlus, PCEyePlus, PCEyeGo
    }
}
