// TEMPORARY (issue 5): a placeholder so the display interfaces build; issue 3's AspectRatio replaces it.
namespace Tobii.EyeX.Configuration.Common.DisplayHandling
{
    /// <summary>
    ///     The aspect ratio of a monitor (placeholder).
    /// </summary>
    public sealed class AspectRatio
    {
    }
}
