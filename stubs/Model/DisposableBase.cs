// Stand-in for the device maker's older engine client, which cannot be had: its dispose base.
namespace Tobii.EyeX.Model
{
    /// <summary>
    /// The dispose pattern, as the interaction engine client stand-in has it.
    /// </summary>
    public abstract class DisposableBase : Tobii.DisposableBase
    {
    }
}
