/*
 * Names the eye tracker models that the mapping code tells apart.
 */
namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public enum EyeTrackerModel
    {
        H5,
        G6Small,
        G6Large,
        EyeMobilePlus,
        PCEyePlus,
        PCEyeGo
    }
}
