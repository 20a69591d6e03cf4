/*
 * An asynchronous store that creates user profiles and saves raw calibration bytes for each
 * tracker and profile, reporting success as a bool.
 */
namespace Tobii.EyeX.Configuration.Calibration
{
    using System.Threading.Tasks;

    using Common.EyeTrackerConnection;

    public interface ICalibrationDataStorage
    {
        Task<bool> TryCreateNewProfile(string profileName);
        Task<bool> TrySetCalibrationData(EyeTrackerUrl eyeTrackerUrl, string profileName, int numberOfCalibrationPoints, byte[] value);
    }
}
