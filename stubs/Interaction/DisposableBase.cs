// Stand-in for the device maker's interaction engine client (its DisposableBase), which cannot be had.
// It sits in the client's parent namespace: the live files that derive from it import the client's .Model, .Client or
// neither, while Context.cs and MainModel.cs import both the client's .Model and the shared helper library's
// namespace (CS0104 there).
namespace Tobii
{
    /// <summary>
    /// The dispose pattern, the same as the shared helper library's.
    /// </summary>
    public abstract class DisposableBase : EyeX.Common.DisposableBase
    {
    }
}
