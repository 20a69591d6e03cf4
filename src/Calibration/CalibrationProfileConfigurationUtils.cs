/*
 * Checks and builds calibration profile names: ValidateUserProfileName reports offending
 * characters and CreateProfileName produces the stored name, optionally suffixed with the
 * corrective lens.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Tobii.EyeX.Configuration.Extensions;

namespace Tobii.EyeX.Configuration.Calibration
{
    public static class CalibrationProfileConfigurationUtils
    {
        private static int MaxLengthProfileName = 255;
        private static readonly char[] ValidSpecialCharacters = {' ', '(', ')', '-'};

        /// <summary>
        /// Returns the characters that are not letters, digits, space, parentheses or hyphen, one
        /// per occurrence and in order, so "Home_1!" gives "_!" and an empty result means the name
        /// passed. Null or empty input returns an empty string, while a name over 255 characters is
        /// returned whole without a scan.
        /// </summary>
        public static string ValidateUserProfileName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }

            if (name.Length > MaxLengthProfileName)
            {
                return name;
            }

            var invalidCharacters = new StringBuilder();

            foreach (var c in name)
            {
                if (!char.IsLetter(c) &&
                    !char.IsNumber(c) &&
                    !ValidSpecialCharacters.Contains(c))
                {
                    invalidCharacters.Append(c);
                }
            }

            return invalidCharacters.ToString();
        }

        /// <summary>
        /// Null or whitespace-only names yield an empty string; otherwise the trimmed name gets "-"
        /// plus the lens engine name appended unless the lens is None, so "  Home " with no lens
        /// gives "Home".
        /// </summary>
        public static string CreateProfileName(string name, CorrectiveLens correctiveLens)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            var formattedProfileName = name.Trim();
            return AddCorrectiveLens(correctiveLens, formattedProfileName);
        }

        private static string AddCorrectiveLens(CorrectiveLens correctiveLens, string name)
        {
            if (correctiveLens != CorrectiveLens.None)
            {
                return string.Format(CultureInfo.CurrentCulture, "{0}{1}{2}", name, NameAndLensDelimiter, correctiveLens.ToEngineName());
            }

            return name;
        }

        private const string NameAndLensDelimiter = "-";
    }
}
