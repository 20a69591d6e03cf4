/*
 * Builds the configuration objects that start each configuration flow (resolve, calibration, eye
 * positioning and display setup) from values read through one interaction state provider. Each
 * getter queries the provider's Try methods in a fixed order and, on the first value it needs but
 * cannot get, logs an error and returns null instead of a partial configuration. Calibration also
 * picks the profile name and tracked eyes according to the requested calibration type. Every
 * getter but the resolve one logs the finished configuration before returning it.
 */
using Tobii.Common.Logging;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.InteractionEngine;
using Tobii.Interaction.Framework;

namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    public class FlowConfigurationResolver : IFlowConfigurationResolver
    {
        /// <summary>
        /// Sole source of every value put into a configuration; the resolver keeps no state of its
        /// own, so each call reads the provider afresh.
        /// </summary>
        private readonly IInteractionStateProvider _interactionStateProvider;

        public FlowConfigurationResolver(IInteractionStateProvider interactionStateProvider)
        {
            _interactionStateProvider = interactionStateProvider;
        }

        /// <summary>
        /// Requires the eye tracker url and the eye tracking configuration status; the profile
        /// identity is passed on whether or not the provider could supply it.
        /// </summary>
        public ResolveFlowConfiguration GetResolveFlowConfiguration()
        {
            EyeTrackerUrl eyeTrackerUrl;
            if (!_interactionStateProvider.TryGetEyeTrackerUrl(out eyeTrackerUrl))
            {
                this.LogError("Failed to get valid value of eye tracker url");
                return null;
            }

            string profileIdentity;
            TrackedEyes dataEyes;
            // The success flag of this call is not checked, so a missing profile does not stop the
            // resolve flow; only the identity goes into the result, not the tracked eyes.
            _interactionStateProvider.TryGetProfileData(out profileIdentity, out dataEyes);

            EyeTrackingConfigurationStatus eyeTrackingConfigurationStatus;
            if (!_interactionStateProvider.TryGetEyeTrackingConfigurationStatus(out eyeTrackingConfigurationStatus))
            {
                this.LogError("Failed to get valid value of eye tracking configuration status");
                return null;
            }

            return new ResolveFlowConfiguration(eyeTrackerUrl, profileIdentity, eyeTrackingConfigurationStatus);
        }

        /// <summary>
        /// Needs five device values (url, screen bounds, display size, generation and integration
        /// type), then the profile chosen by calibration type, then the list of profiles. Any
        /// missing value yields null, while an unknown calibration type throws instead.
        /// </summary>
        public CalibrationFlowConfiguration GetCalibrationConfiguration(CalibrationType calibrationType)
        {
            EyeTrackerUrl eyeTrackerUrl;
            if (!_interactionStateProvider.TryGetEyeTrackerUrl(out eyeTrackerUrl))
            {
                this.LogError("Failed to get valid value of eye tracker url");
                return null;
            }

            Rectangle screenBounds;
            if (!_interactionStateProvider.TryGetScreenBounds(out screenBounds))
            {
                this.LogError("Failed to get valid value of screen bounds");
                return null;
            }

            Size displaySize;
            if (!_interactionStateProvider.TryGetDisplaySize(out displaySize))
            {
                this.LogError("No defined display size");
                return null;
            }

            string eyeTrackerGeneration;
            if (!_interactionStateProvider.TryGetEyeTrackerGeneration(out eyeTrackerGeneration))
            {
                this.LogError("Failed to get valid value of eye tracker generation");
                return null;
            }

            string eyeTrackerIntegrationType;
            if (!_interactionStateProvider.TryGetEyeTrackerIntegrationType(out eyeTrackerIntegrationType))
            {
                this.LogError("Failed to get valid value of eye tracker integration type");
                return null;
            }

            string profileName;
            TrackedEyes profileEyes;

            switch (calibrationType)
            {
                // Guest and quick calibration share one fixed profile named "Guest" that tracks
                // both eyes, so neither reads the current profile.
                case CalibrationType.GuestCalibration:
                case CalibrationType.QuickCalibration:
                    profileName = "Guest";
                    profileEyes = TrackedEyes.Both;
                    break;

                case CalibrationType.NewProfile:
                    // A new profile has an empty name here and tracks both eyes.
                    profileName = "";
                    profileEyes = TrackedEyes.Both;
                    break;

                case CalibrationType.Recalibration:
                    // Recalibration reuses the name and tracked eyes of the current profile, so it
                    // fails with null when the provider has none.
                    if (!_interactionStateProvider.TryGetProfileData(out profileName, out profileEyes))
                    {
                        this.LogError("Failed to get valid profile data");
                        return null;
                    }
                    break;

                default:
                    // Unlike missing state, an unsupported type is an exception, so callers see
                    // ArgumentOutOfRangeException rather than null; by then the five device values
                    // have already been read.
                    throw new System.ArgumentOutOfRangeException("Unsupported calibration type " + calibrationType);
            }

            // Fetch all available profile identities.
            System.Collections.Generic.List<string> profiles;
            // Read after the switch, so an unsupported calibration type throws before the profile
            // list is requested.
            if (!_interactionStateProvider.TryGetProfiles(out profiles))
            {
                this.LogError("Failed to get valid profiles list");
                return null;
            }

            var configuration = new CalibrationFlowConfiguration(
                eyeTrackerUrl,
                eyeTrackerIntegrationType,
                displaySize,
                screenBounds,
                profileName,
                profileEyes,
                profiles,
                eyeTrackerGeneration);

            // Logs the configuration through its string form once all values are in place.
            this.LogInfo(string.Format("{0}", configuration));

            return configuration;
        }

        /// <summary>
        /// Url, screen bounds and profile data are all required; failing any one of them logs that
        /// value and returns null.
        /// </summary>
        public EyePositioningFlowConfiguration GetEyePositioningConfiguration()
        {
            EyeTrackerUrl eyeTrackerUrl;

            if (!_interactionStateProvider.TryGetEyeTrackerUrl(out eyeTrackerUrl))
            {
                this.LogError("Failed to get valid value of eye tracker url");
                return null;
            }

            Rectangle screenBound;
            if (!_interactionStateProvider.TryGetScreenBounds(out screenBound))
            {
                this.LogError("Failed to get valid value of screen bounds");
                return null;
            }

            string profileName;
            TrackedEyes eyes;
            if (!_interactionStateProvider.TryGetProfileData(out profileName, out eyes))
            {
                this.LogError("Failed to get valid profile data");
                return null;
            }

            var configuration = new EyePositioningFlowConfiguration(
                eyeTrackerUrl,
                screenBound,
                profileName,
                eyes);

            this.LogInfo(string.Format("{0}", configuration));

            return configuration;
        }

        /// <summary>
        /// Only the url is required; the persisted monitor instance id is looked up by that url, so
        /// it must be read after the url succeeds.
        /// </summary>
        public SetupDisplayFlowConfiguration GetDisplaySetupConfiguration()
        {
            EyeTrackerUrl eyeTrackerUrl;

            if (!_interactionStateProvider.TryGetEyeTrackerUrl(out eyeTrackerUrl))
            {
                this.LogError("Failed to get valid value of eye tracker url");
                return null;
            }

            string monitorInstanceId;
            
            if (!_interactionStateProvider.TryGetPersistedMonitorInstanceId(eyeTrackerUrl, out monitorInstanceId))
            {
                // This is valid. Just cannot show default value in UI
                this.LogInfo("No persisted monitor instance id available");
            }
            
            var configuration = new SetupDisplayFlowConfiguration(
                eyeTrackerUrl,
                monitorInstanceId);

            this.LogInfo(string.Format("{0}", configuration));

            return configuration;
        }
    }
}
