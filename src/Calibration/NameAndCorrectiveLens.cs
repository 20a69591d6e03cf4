/*
 * Splits a full name into a base name and a lens kind, recognised by the text "Glasses" or
 * "Contact lenses" anywhere in it, using case-sensitive Contains.
 */
namespace Tobii.EyeX.Configuration.Calibration
{
    public static class NameAndCorrectiveLens
    {
        
        private const string NameAndLensDelimiter = "-";
        private const string Glasses = "Glasses";
        private const string ContactLenses = "Contact lenses";

        /// <summary>
        /// "Glasses" is tested first, so a name containing both texts counts as glasses, and a null
        /// or empty name gives None.
        /// </summary>
        public static CorrectiveLens ParsCorrectiveLens(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return CorrectiveLens.None;
            }

            if (fullName.Contains(Glasses))
            {
                return CorrectiveLens.Glasses;
            }

            if (fullName.Contains(ContactLenses))
            {
                return CorrectiveLens.ContactLenses;
            }

            return CorrectiveLens.None;
        }

        public static string ParseName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return string.Empty;
            }

            if (fullName.Contains(Glasses))
            {
                // Contains matches the text anywhere, but only the hyphen-prefixed form is
                // removed, so "User-Glasses" gives "User" while "User Glasses" comes back
                // unchanged.
                return fullName.Replace($"{NameAndLensDelimiter}{Glasses}", string.Empty);
            }

            if (fullName.Contains(ContactLenses))
            {
                return fullName.Replace($"{NameAndLensDelimiter}{ContactLenses}", string.Empty);
            }

            return fullName;
        }
    }
}
