using System.Threading.Tasks;
using Tobii.EyeX.Configuration.Calibration;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;

namespace Tobii.EyeX.Configuration.ConfigurationFlows
{
    /// <summary>
    /// Keeps calibration data in memory only, so it is lost with the instance.
    /// </summary>
    public class TemporaryCalibrationStorage : ICalibrationDataStorage
    {
        private byte[] _data;

        public string ProfileName { get; set; }
        public string TrackedEyes { get; private set; }
        public int NumberOfCalibrationPoints { get; private set; }

        public void SetCalibrationData(string profileName, string trackedEyes, int numberOfCalibrationPoints, byte[] value)
        {
            ProfileName = profileName;
            TrackedEyes = trackedEyes;
            NumberOfCalibrationPoints = numberOfCalibrationPoints;
            // The array is stored as given, so later changes by the caller show through GetData.
            _data = value;
        }

        /// <summary>
        /// Returns null until SetCalibrationData has been called.
        /// </summary>
        public byte[] GetData()
        {
            return _data;
        }

        /// <summary>
        /// Nothing is kept for a profile until its calibration is set; the name is only remembered.
        /// </summary>
        public Task<bool> TryCreateNewProfile(string profileName)
        {
            ProfileName = profileName;
            return Task.FromResult(true);
        }

        /// <summary>
        /// Keeps the calibration in memory; the tracker's url is not kept.
        /// </summary>
        public Task<bool> TrySetCalibrationData(EyeTrackerUrl eyeTrackerUrl, string profileName, int numberOfCalibrationPoints, byte[] value)
        {
            SetCalibrationData(profileName, TrackedEyes, numberOfCalibrationPoints, value);
            return Task.FromResult(true);
        }
    }
}
