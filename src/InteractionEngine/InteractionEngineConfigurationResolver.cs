namespace Tobii.EyeX.Configuration.InteractionEngine
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using Common.EyeTrackerConnection;

    using Tobii.EyeX.Common;
    using Tobii.EyeX.Common.Mathematics;
    using Tobii.Interaction.Framework;

    /// <summary>
    /// Extension methods for reading some state engine properties.
    /// </summary>
    public static class EyetrackerIntegrationTypeStateExtensions
    {
        private const string EyetrackerIntegrationTypePeripheral = "Peripheral";
        private const string EyetrackerIntegrationTypeInternalBase = "Internal_base";
        private const string EyetrackerIntegrationTypeInternalDisplay = "Internal_display";
        private const string EyetrackerIntegrationTypeExternalDisplay = "External_display";
        private const string EyetrackerIntegrationTypeHeadMounted = "HMD";

        /// <summary>
        /// Checks if <paramref name="value"/> is equal to <see cref="EyetrackerIntegrationTypePeripheral"/>.
        /// </summary>
        /// <param name="value">The value (usually from the engine state) to check.</param>
        /// <returns>True if <paramref name="value"/> is equal to <see cref="EyetrackerIntegrationTypePeripheral"/>; otherwise false.</returns>
        public static bool IsPeripheral(this string value)
        {
            return value == EyetrackerIntegrationTypePeripheral;
        }

        /// <summary>
        /// Checks if <paramref name="value"/> is equal to <see cref="EyetrackerIntegrationTypeInternalDisplay"/>, <see cref="EyetrackerIntegrationTypeInternalBase"/> or <see cref="EyetrackerIntegrationTypeExternalDisplay"/>.
        /// </summary>
        /// <param name="value">The value (usually from the engine state) to check.</param>
        /// <returns>True if <paramref name="value"/> equals one of the built-in integration types; otherwise false.</returns>
        public static bool IsBuiltIn(this string value)
        {
            return value == EyetrackerIntegrationTypeInternalDisplay || value == EyetrackerIntegrationTypeInternalBase || value == EyetrackerIntegrationTypeExternalDisplay;
        }

        /// <summary>
        /// Checks if <paramref name="value"/> is equal to <see cref="EyetrackerIntegrationTypeInternalBase"/>.
        /// </summary>
        /// <param name="value">The value (usually from the engine state) to check.</param>
        /// <returns>True if <paramref name="value"/> equals <see cref="EyetrackerIntegrationTypeInternalBase"/>; otherwise false.</returns>
        public static bool IsBuiltInBase(this string value)
        {
            return value == EyetrackerIntegrationTypeInternalBase;
        }

        /// <summary>
        /// Checks if <paramref name="value"/> is equal to <see cref="EyetrackerIntegrationTypeHeadMounted"/>.
        /// </summary>
        /// <param name="value">The value (usually from the engine state) to check.</param>
        /// <returns>True if <paramref name="value"/> equals <see cref="EyetrackerIntegrationTypeHeadMounted"/>; otherwise false.</returns>
        public static bool IsHeadMounted(this string value)
        {
            return value == EyetrackerIntegrationTypeHeadMounted;
        }
    }

    /// <summary>
    /// Immutable snapshot of what the resolve flow needs. A null or empty ProfileName selects the
    /// new profile flow.
    /// </summary>
    public class ResolveFlowConfiguration
    {
        public ResolveFlowConfiguration(EyeTrackerUrl eyeTrackerUrl, string profileName, EyeTrackingConfigurationStatus configurationStatus)
        {
            this.EyeTrackerUrl = eyeTrackerUrl;
            this.ProfileName = profileName;
            this.ConfigurationStatus = configurationStatus;
        }

        public EyeTrackerUrl EyeTrackerUrl { get; }

        public string ProfileName { get; }

        public EyeTrackingConfigurationStatus ConfigurationStatus { get; }
        
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"EyeTrackerUrl:  {EyeTrackerUrl}");
            sb.AppendLine($"ProfileName:  {ProfileName}");
            sb.AppendLine($"ConfigurationStatus:  {ConfigurationStatus}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Immutable set of values needed for calibration. Profiles is stored as passed in, so ToString
    /// enumerates it again each time it is called.
    /// </summary>
    public class CalibrationFlowConfiguration
    {
        public CalibrationFlowConfiguration(EyeTrackerUrl eyeTrackerUrl, string eyeTrackerIntegrationType, Size displaySize, Rectangle screenBoundsPixels, string profileName, TrackedEyes trackedEyes, IEnumerable<string> profiles, string eyeTrackerGeneration)
        {
            this.EyeTrackerUrl = eyeTrackerUrl;
            this.EyeTrackerIntegrationType = eyeTrackerIntegrationType;
            this.DisplaySize = displaySize;
            this.ScreenBoundsPixels = screenBoundsPixels;
            this.ProfileName = profileName;
            this.TrackedEyes = trackedEyes;
            this.Profiles = profiles;
            this.EyeTrackerGeneration = eyeTrackerGeneration;
        }

        public EyeTrackerUrl EyeTrackerUrl { get; }

        public Rectangle ScreenBoundsPixels { get; }

        public string EyeTrackerIntegrationType { get; }

        public Size DisplaySize { get; }

        public string EyeTrackerGeneration { get; }

        public string ProfileName { get; }

        public TrackedEyes TrackedEyes { get; }

        public IEnumerable<string> Profiles { get; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // base.ToString() adds the type name in front of the fields, with no line break
            // between them.
            sb.Append(base.ToString());
            sb.AppendLine($"EyeTrackerUrl:  {EyeTrackerUrl}");
            sb.AppendLine($"ScreenBoundsPixels:  {ScreenBoundsPixels}");
            sb.AppendLine($"DisplaySize:  {DisplaySize}");
            sb.AppendLine($"ProfileName:  {ProfileName}, TrackedEyes: {TrackedEyes}");
            sb.AppendLine($"Profiles:  {string.Join(",", Profiles)}");
            sb.AppendLine($"EyeTrackerIntegrationType:  {EyeTrackerIntegrationType}");
            sb.AppendLine($"EyeTrackerGeneration:  {EyeTrackerGeneration}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Immutable set of values for the eye positioning flow. ScreenBoundsPixels sets where the
    /// positioning window is placed.
    /// </summary>
    public class EyePositioningFlowConfiguration
    {
        public EyePositioningFlowConfiguration(EyeTrackerUrl eyeTrackerUrl, Rectangle screenBounds, string profileName, TrackedEyes trackedEyes)
        {
            this.EyeTrackerUrl = eyeTrackerUrl;
            ScreenBoundsPixels = screenBounds;
            ProfileName = profileName;
            TrackedEyes = trackedEyes;
        }

        public EyeTrackerUrl EyeTrackerUrl { get; }

        public Rectangle ScreenBoundsPixels { get; }

        public string ProfileName { get; }

        public TrackedEyes TrackedEyes { get; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // The type name is appended with no line break, so the first field follows it on the
            // same line.
            sb.Append(base.ToString());
            sb.AppendLine($"EyeTrackerUrl:  {EyeTrackerUrl}");
            sb.AppendLine($"ScreenBoundsPixels:  {ScreenBoundsPixels}");
            sb.AppendLine($"ProfileName:  {ProfileName}, TrackedEyes: {TrackedEyes}");
            return sb.ToString();
        }
    }

    public class SetupDisplayFlowConfiguration
    {
        public SetupDisplayFlowConfiguration(EyeTrackerUrl eyeTrackerUrl, string trackedMonitorInstanceId)
        {
            this.EyeTrackerUrl = eyeTrackerUrl;
            this.TrackedMonitorInstanceId = trackedMonitorInstanceId;
        }

        public EyeTrackerUrl EyeTrackerUrl { get; }

        public string TrackedMonitorInstanceId { get; }
        
        public override string ToString()
        {
            var sb = new StringBuilder();
            // Unlike the other configurations, the type name here gets a line of its own.
            sb.AppendLine(base.ToString());
            sb.AppendLine($"EyeTrackerUrl:  {EyeTrackerUrl}");
            sb.AppendLine($"TrackedMonitorInstanceId:  {TrackedMonitorInstanceId}");
            return sb.ToString();
        }
    }
}
