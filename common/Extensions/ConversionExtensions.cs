namespace Tobii.EyeX.Configuration.Common.Extensions
{
    using System.Text.RegularExpressions;

    /// <summary>
    /// Conversions between the program's values and the forms other libraries and the
    /// statistics want.
    /// </summary>
    public static class ConversionExtensions
    {
        /// <summary>A dotted version number such as 2.1.0 or 1.4.</summary>
        private static readonly Regex VersionNumber = new Regex(@"\d+(\.\d+)+", RegexOptions.CultureInvariant);

        /// <summary>
        /// Narrows the value to single precision; digits beyond it are lost.
        /// </summary>
        public static float ToSingle(this double value)
        {
            return (float)value;
        }

        /// <summary>
        /// The eye tracker's own firmware version out of the device's firmware string: the first
        /// dotted version number in it (e.g. "2.1.0" from "Tracker 2.1.0 (controller core 1.4.2)"),
        /// or the whole string, trimmed, when it holds none.
        /// </summary>
        public static string ToFirmwareVersion(this string firmwareVersion)
        {
            var match = VersionNumber.Match(firmwareVersion);
            return match.Success ? match.Value : firmwareVersion.Trim();
        }

        /// <summary>
        /// The version of the controller core that the device's firmware string names after the
        /// firmware version: the second dotted version number in it (e.g. "1.4.2" from
        /// "Tracker 2.1.0 (controller core 1.4.2)"), or an empty string when it names none.
        /// </summary>
        public static string ToEyeXControllerVersion(this string firmwareVersion)
        {
            var match = VersionNumber.Match(firmwareVersion).NextMatch();
            return match.Success ? match.Value : string.Empty;
        }
    }
}
