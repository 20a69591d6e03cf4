/*
 * Reads eye-tracking configuration from the engine's state store through the injected IContext.
 * Each query uses the same pattern: it reads one state path, converts the value, and reports
 * success only when a usable value came back. Every exception is logged and swallowed, and the out
 * parameter gets a fallback value so callers only have to check the returned bool.
 */
using System.Collections.Generic;
using System.Linq;
using Tobii.Common.Logging;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.Interaction.Framework;
using Tobii.Interaction.Model;

namespace Tobii.EyeX.Configuration.InteractionEngine
{
    public class InteractionStateProvider : IInteractionStateProvider
    {
        #region Member variables

        private readonly IContext _context;

        #endregion

        #region Constructors

        public InteractionStateProvider(IContext context)
        {
            _context = context;
        }

        #endregion

        #region IInteractionStateProvider

        public bool TryGetProfiles(out List<string> profiles)
        {
            // Assigned before the try so that both false paths hand back an empty list rather than
            // null.
            profiles = new List<string>();
            try
            {
                IEnumerable<string> profileList;
                // Fails when the state is absent or not convertible to a sequence of strings, and
                // the list stays empty.
                if (!_context.GetState("eyeTracking.profiles").TryGetStateValueAsEnumerable("eyeTracking.profiles", out profileList))
                {
                    return false;
                }
                // Copies the engine's sequence into a list owned by the caller.
                profiles = new List<string>(profileList);
                return true;
            }
            catch (System.Exception e)
            {
                this.LogInfo("Failed to get list of profiles" + e);
                return false;
            }
        }

        public bool TryGetProfileData(out string profileName, out TrackedEyes trackedEyes)
        {
            try
            {
                profileName = _context.GetState("eyeTracking.currentprofile.name").GetStateValueOrDefault<string>("eyeTracking.currentprofile.name");
                // A missing or empty name counts as no current profile. Tracked eyes still gets
                // the Both default so the out value is usable.
                if (string.IsNullOrEmpty(profileName))
                {
                    trackedEyes = TrackedEyes.Both;
                    return false;
                }
                trackedEyes = _context.GetState("eyeTracking.currentprofile.trackedeyes").GetStateValueOrDefault<TrackedEyes>("eyeTracking.currentprofile.trackedeyes");

                // None is treated as missing data. For example, a profile named "A" with no
                // tracked-eyes value returns true with Both.
                if (trackedEyes == TrackedEyes.None)
                {
                    // Fallback to TrackedEyes.Both (if tracked eyes for some reason is missing)
                    trackedEyes = TrackedEyes.Both;
                }
                return true;
            }
            catch (System.Exception e)
            {
                profileName = "";
                trackedEyes = TrackedEyes.Both;
                this.LogInfo("Failed to get profile name or tracked eyes" + e);
                return false;
            }
        }

        public bool TryGetEyeTrackerUrl(out EyeTrackerUrl eyeTrackerUrl)
        {
            try
            {
                var url = _context.GetState("eyeTracking.info.url").GetStateValueOrDefault<string>("eyeTracking.info.url");
                // A missing URL becomes an empty-string EyeTrackerUrl and still returns true, so
                // true here does not prove that a URL was stored.
                eyeTrackerUrl = new EyeTrackerUrl(url ?? "");
                return true;
            }
            catch (System.Exception e)
            {
                eyeTrackerUrl = null;
                this.LogInfo("Failed to get eye tracker url " + e);
                return false;
            }
        }

        public bool TryGetEyeTrackingConfigurationStatus(out EyeTrackingConfigurationStatus configurationStatus)
        {
            try
            {
                configurationStatus = _context.GetState("eyeTracking.configurationStatus")
                    .GetStateValueOrDefault<EyeTrackingConfigurationStatus>("eyeTracking.configurationStatus");
                // Undefined is the value left when the state is missing, so a missing state
                // returns false.
                return configurationStatus != EyeTrackingConfigurationStatus.Undefined;
            }
            catch (System.Exception e)
            {
                configurationStatus = EyeTrackingConfigurationStatus.Undefined;
                this.LogInfo("Failed to get eye tracking configuration status " + e);
                return false;
            }
        }

        public bool TryGetEyeTrackerGeneration(out string generation)
        {
            try
            {
                generation =
                    _context.GetState("eyeTracking.info.generation")
                        .GetStateValueOrDefault<string>("eyeTracking.info.generation");
                return !string.IsNullOrEmpty(generation);
            }
            catch (System.Exception e)
            {
                generation = "";
                this.LogInfo("Failed to get eye tracker generation" + e);
                return false;
            }
        }

        public bool TryGetEyeTrackerIntegrationType(out string integrationType)
        {
            try
            {
                integrationType =
                    _context.GetState("eyeTracking.info.integrationtype")
                        .GetStateValueOrDefault<string>("eyeTracking.info.integrationtype");
                return !string.IsNullOrEmpty(integrationType);
            }
            catch (System.Exception e)
            {
                integrationType = "";
                this.LogInfo("Failed to get eye tracker integration type" + e);
                return false;
            }
        }

        public bool TryGetScreenBounds(out Rectangle screenBounds)
        {
            try
            {
                var rectangle = _context.GetState("eyeTracking.screenBounds").GetStateValueOrDefault<Interaction.Rectangle>("eyeTracking.screenBounds");
                // Converts the engine's rectangle type into the Mathematics Rectangle used by
                // callers.
                screenBounds = new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
                // An all-zero rectangle is treated as missing, so a state of 0,0,0,0 returns
                // false.
                return !screenBounds.Equals(new Rectangle());
            }
            catch (System.Exception e)
            {
                screenBounds = new Rectangle();
                this.LogInfo("Failed to get screen bounds " + e);
                return false;
            }
        }

        public bool TryGetPersistedMonitorInstanceId(EyeTrackerUrl eyeTrackerUrl, out string monitorId)
        {
            try
            {
                // The state path is keyed by the tracker URL in braces, followed by the primary
                // tracking-space mapping.
                string path = "{"+ eyeTrackerUrl+"}.component.tracker.trackingSpaces.mappings.primary";
                // Blocks on the asynchronous read. Any failure, including one wrapped by .Result,
                // ends in the catch block.
                var monitorIdState = _context.GetStateAsync(path).Result;

                // A null value is normalised to an empty string, which the next line reports as
                // false.
                monitorId = monitorIdState.GetStateValueOrDefault<string>(path) ?? "";

                return !string.IsNullOrEmpty(monitorId);
            }
            catch (System.Exception e)
            {
                monitorId = "";
                this.LogInfo("Failed to get physical monitor id from engine for url " + eyeTrackerUrl +"': " + e);
                return false;
            }
        }

        public bool TryGetDisplaySize(out Size displaySize)
        {
            try
            {
                displaySize = _context.GetState("eyeTracking.displaySize").GetStateValueOrDefault<Size>("eyeTracking.displaySize");
                // A zero Size counts as not available, matching the screen-bounds check.
                return !displaySize.Equals(new Size());
            }
            catch (System.Exception e)
            {
                displaySize = new Size();
                this.LogInfo("Failed to get display size " + e);
                return false;
            }
        }

        #endregion
    }
}
