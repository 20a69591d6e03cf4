/*
 * Holds the build's version parts and metadata as constants, and derives formatted version strings
 * from them. The three-part Major.Minor.Release string is what BuildNumber, AssemblyVersion and
 * Version all return. FullBuildNumber and BuildName append Build as a fourth part.
 */
namespace Tobii.Internal.BuildInfo
{
    using System.Globalization;

    internal static class VersionInfo
    {
        public const string Major = "4";
        public const string Minor = "7";
        public const string Release = "1";
        public const string Build = "969";

        public const string DeveloperBuildRevision = "65534";

        public const string BuildName = Major + "." + Minor + "." + Release + "." + Build;

        public const string Prefix = "";
        public const string Postfix = "";

        public const string BuildDate = "2017-09-11";
        public const string BuildTime = "11:14";

        /// <summary>
        /// The latest source revision number used.
        /// </summary>
        public const string RevisionNumber = "45c9721e59de10ab60cac726409416e2b8966cd7";

        public const string ChangeList = "45c9721e59de10ab60cac726409416e2b8966cd7";
        public const string Platform = "x86";
        public const string Configuration = "Release";

        public static string BuildNumber
        {
            get
            {
                // Invariant culture keeps the version text independent of the user's locale.
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", Major, Minor, Release);
            }
        }

        public static string AssemblyVersion
        {
            get { return BuildNumber; }
        }

        /// <summary>
        /// Returns the full four-digit build number
        /// of the form "1.22.3.4567"
        /// </summary>
        public static string FullBuildNumber
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", BuildNumber, Build); }
        }

        public static bool IsDeveloperBuild
        {
            // True only when Build equals DeveloperBuildRevision; string.Equals compares the two
            // ordinally.
            get { return Build.Equals(DeveloperBuildRevision); }
        }

        /// <summary>
        /// Gets the version number formatted according to
        /// http://support.microsoft.com/kb/556002
        /// </summary>
        public static string Version
        {
            get
            {
                return BuildNumber;
            }
        }
    }

}
