namespace Tobii.EyeX.Configuration
{
    using System;
    using System.Windows;
    using Branding.Framework;

    /// <summary>
    ///     Handles the localization and styling of resource dictionaries.
    /// </summary>
    public static class ResourceDictionaryResolver
    {
        /// <summary>
        ///     Merges the specfied skin resource dictionaries with the application's resource dictionaries.
        /// </summary>
        public static void ResolveStyles()
        {
            // Only merges when no dictionaries exist yet, so calling this again never adds the
            // styles twice.
            if (0 == Application.Current.Resources.MergedDictionaries.Count)
            {
                var genericResourceDictionary = new ResourceDictionary
                {
                    Source = new Uri("/Tobii.EyeX.Configuration.Common;component/Themes/Generic.xaml", UriKind.Relative)
                };
                Application.Current.Resources.MergedDictionaries.Add(genericResourceDictionary);

                // Skins are merged after the generic dictionary so their entries take precedence
                // over the generic ones for the same keys.
                var brandingUi = new BrandingManager().BrandingUi;
                // With no branding present, only the generic theme is used.
                if (brandingUi != null)
                {
                    foreach (var resourceDictionary in brandingUi.GetSkinResourceDictionaries())
                        Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
                }
            }
        }
    }
}
