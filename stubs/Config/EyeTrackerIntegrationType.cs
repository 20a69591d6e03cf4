// Stand-in for the device maker's configuration library, which cannot be had: how a tracker is mounted.
namespace Tobii.EyeX.Config
{
    /// <summary>
    /// How the tracker is integrated with the computer.
    /// </summary>
    public enum EyeTrackerIntegrationType
    {
        Peripheral,
        ClipOn,
        BuiltInOemDock,
        BuiltInOemDockUnknown,
        TabletRemovable
    }
}
