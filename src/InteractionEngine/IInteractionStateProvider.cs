/*
 * Reads interaction-engine state in Try form. Each method returns false when the value is not
 * available, and its out value should then be ignored. Apart from profile and display data, it
 * covers the tracker's URL, generation, integration type and configuration status.
 */
namespace Tobii.EyeX.Configuration.InteractionEngine
{
    using System.Collections.Generic;

    using Common.EyeTrackerConnection;

    using Tobii.Interaction.Framework;

    using Common;

    public interface IInteractionStateProvider
    {
        bool TryGetDisplaySize(out EyeX.Common.Mathematics.Size displaySize);
        bool TryGetEyeTrackerGeneration(out string generation);
        bool TryGetEyeTrackerIntegrationType(out string integrationType);
        bool TryGetEyeTrackerUrl(out EyeTrackerUrl eyeTrackerUrl);
        bool TryGetEyeTrackingConfigurationStatus(out EyeTrackingConfigurationStatus configurationStatus);
        /// <summary>
        /// Unlike the others, this method takes a tracker URL as input in order to find that
        /// tracker's persisted monitor id.
        /// </summary>
        bool TryGetPersistedMonitorInstanceId(EyeTrackerUrl eyeTrackerUrl, out string monitorId);
        bool TryGetProfiles(out List<string> profiles);
        bool TryGetProfileData(out string profileName, out TrackedEyes trackedEyes);
        bool TryGetScreenBounds(out EyeX.Common.Mathematics.Rectangle screenBounds);
    }
}
