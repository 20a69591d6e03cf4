// Stand-in for the device maker's branding library, which cannot be had.
namespace Tobii.EyeX.Branding.Framework
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;

    /// <summary>
    /// The branding's skins; with no branding installed there are none.
    /// </summary>
    public class BrandingUi
    {
        /// <summary>The skins' resource dictionaries, to be merged over the generic theme.</summary>
        public IEnumerable<ResourceDictionary> GetSkinResourceDictionaries()
        {
            return Enumerable.Empty<ResourceDictionary>();
        }
    }
}
