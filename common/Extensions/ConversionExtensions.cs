// TEMPORARY (issue 5): a placeholder so the namespace exists; issue 3's conversion extensions replace it.
namespace Tobii.EyeX.Configuration.Common.Extensions
{
    /// <summary>
    ///     The conversion extensions (placeholder).
    /// </summary>
    public static class ConversionExtensions
    {
    }
}
