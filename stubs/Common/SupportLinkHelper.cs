// Stand-in for the device maker's shared helper library, which cannot be had.
// The maker's installation registers the support link; none is installed with the stand-ins.
namespace Tobii.EyeX.Common.WindowsRegistry
{
    /// <summary>
    /// The support link that the maker's installation registers.
    /// </summary>
    public static class SupportLinkHelper
    {
        /// <summary>Gets the registered support link; null when none is registered.</summary>
        public static string GetSupportLink()
        {
            return null;
        }
    }
}
