/*
 * Converts CorrectiveLens values to localized text for the user interface and back, and to fixed
 * names for the engine. Display text comes from the current language resources, while engine names
 * are constants that do not change with language. FromDisplayString compares against the current
 * resource values, so text produced under another language maps to None.
 */
using Tobii.EyeX.Configuration.Calibration;
using Tobii.EyeX.Configuration.Common.Localization;

namespace Tobii.EyeX.Configuration.Extensions
{
    public static class CorrectiveLensExtension
    {
        private const string GlassesName = "Glasses";
        private const string LensName = "Contact lenses";
        public static string ToDisplayString(this CorrectiveLens correctiveLens)
        {
            switch (correctiveLens)
            {
                case CorrectiveLens.ContactLenses:
                    return LanguageResources.ProfileInfo_MultipleChoice_ContactLenses;
                case CorrectiveLens.Glasses:
                    return LanguageResources.ProfileInfo_MultipleChoice_Glasses;
                case CorrectiveLens.None:
                // None and any undefined enum value give an empty string.
                default:
                    return string.Empty;
            }
        }

        public static string ToEngineName(this CorrectiveLens correctiveLens)
        {
            switch (correctiveLens)
            {
                case CorrectiveLens.ContactLenses:
                    return LensName;
                case CorrectiveLens.Glasses:
                    return GlassesName;
                case CorrectiveLens.None:
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Any text that does not exactly match one of the two localized choices gives None,
        /// including empty or null text and differences in case.
        /// </summary>
        public static CorrectiveLens FromDisplayString(this string displayValue)
        {
            if (displayValue == LanguageResources.ProfileInfo_MultipleChoice_ContactLenses)
            {
                return CorrectiveLens.ContactLenses;
            }
            else if (displayValue == LanguageResources.ProfileInfo_MultipleChoice_Glasses)
            {
                return CorrectiveLens.Glasses;
            }
            else
            {
                return CorrectiveLens.None;
            }
        }
    }
}
