/*
 * Stores a user's calibration: it makes the named profile current, creating it first if it is not
 * already current. It records the tracked eyes, then saves the calibration bytes with a timestamp
 * under the configuration's default eye tracker URL.
 */
using System;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Config;
using Tobii.EyeX.ExportedConfigContract;
using System.Globalization;

namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    /// <summary>
    /// Contains information for calibration data
    /// </summary>
    public class CalibrationDataStorage : ICalibrationDataStorage
    {
        private readonly IConfigurationProvider _configurationProvider;

        public CalibrationDataStorage(IConfigurationProvider configurationProvider)
        {
            _configurationProvider = configurationProvider;
        }

        public void SetCalibrationData(String profileName, string trackedEyes, int numberOfCalibrationPoints, byte[] dataBytes)
        {
            this.LogInfo("CalibrationFlow: Creating/Updating profile with name = " + profileName);

            // Create and switch run only when the name differs from the current profile.
            if (_configurationProvider.GetCurrentUserProfile() != profileName)
            {
                _configurationProvider.CreateUserProfile(profileName);
                _configurationProvider.SetCurrentUserProfile(profileName);
            }

            TrackedEyes trackedEyesEnum;
            // Enum.TryParse is case-sensitive and also accepts numeric strings. Text that fails to
            // parse is stored as TrackedEyes.None, not rejected.
            if (!Enum.TryParse(trackedEyes, out trackedEyesEnum))
            {
                trackedEyesEnum = TrackedEyes.None;
            }
            _configurationProvider.SetTrackedEye(profileName, trackedEyesEnum);

            // The timestamp is local time, formatted in the current culture.
            var calibrationData = new UserCalibrationData(
                DateTime.Now.ToString(CultureInfo.CurrentCulture), numberOfCalibrationPoints, dataBytes);

            _configurationProvider.SetCalibration(
                _configurationProvider.GetDefaultEyeTrackerUrl(),
                profileName,
                calibrationData);
        }
    }
}
