// Stand-in for the device maker's branding library, which cannot be had.
namespace Tobii.EyeX.Branding.Framework
{
    /// <summary>
    /// Finds the branding installed with the program; here there is none besides the plain theme.
    /// </summary>
    public class BrandingManager
    {
        public BrandingManager()
        {
            BrandingUi = new BrandingUi();
        }

        /// <summary>The branding's user-interface resources.</summary>
        public BrandingUi BrandingUi { get; }
    }
}
