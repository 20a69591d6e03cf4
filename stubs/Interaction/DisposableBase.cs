// Stand-in for the device maker's interaction engine client (its DisposableBase), which cannot be had.
// It sits in the namespace M itself: the live files that derive from it import M.Interaction.Model, .Client or
// neither, while Context.cs and MainModel.cs import both M.Interaction.Model and P.Common (CS0104 there).
namespace Tobii
{
    /// <summary>
    /// The dispose pattern, the same as the shared helper library's.
    /// </summary>
    public abstract class DisposableBase : EyeX.Common.DisposableBase
    {
    }
}
