/*
 * Holds the state path key for the new-profile view being active.
 */
namespace Tobii.EyeX.Configuration
{
    public static class ConfigurationStatePath
    {
        public const string NewProfileViewActive = @"signal.configflow.newprofileviewactive";
    }
}
