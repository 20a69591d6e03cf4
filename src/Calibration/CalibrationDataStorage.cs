/*
 * Wraps callback-style profile operations on the interaction engine context in tasks that report
 * success as a bool. Each operation goes through
 * InteractionEngineUtils.InvokeAsyncInteractionEngineFunction. That function receives a lambda
 * that starts the context call with the supplied handler, and it yields a Task<ResultCode>. The
 * public methods run on the thread pool and block on .Result there, so callers await only the
 * outer task. Storing calibration data takes two steps in order: the data is written to the named
 * profile, then that profile is made current, and a failure in the first step skips the second.
 */
namespace Tobii.EyeX.Configuration.Calibration
{
    using System;
    using System.Globalization;
    using System.Threading.Tasks;

    using Tobii.EyeX.Common;
    using Tobii.EyeX.Common.Extensions;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.Common.Extensions;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.Interaction.Framework;
    using Tobii.Interaction.Model;

    public class CalibrationDataStorage : ICalibrationDataStorage
    {
        private readonly IContext _context;
        public CalibrationDataStorage(IContext context)
        {
            _context = context;
        }

        /// <summary>
        /// The result is true only when the engine reports ResultCode.Ok, and any other result code
        /// gives false without a retry.
        /// </summary>
        public Task<bool> TryCreateNewProfile(string profileName)
        {
            // Running in its own thread so that the await return immediately 
            return Task.Run(() =>
                {
                    // Awaiting asynchronous call
                    var resultCode =
                        InteractionEngineUtils.InvokeAsyncInteractionEngineFunction(
                            asyncDataHandler =>
                                {
                                    this.LogInfo($"Create new profile {profileName}");
                                    _context.CreateProfileAsync(profileName, asyncDataHandler);
                                }).Result;
                    return resultCode == ResultCode.Ok;
                });
        }

        public Task<bool> TrySetCalibrationData(EyeTrackerUrl eyeTrackerUrl, string profileName, int numberOfCalibrationPoints, byte[] value)
        {
            return Task.Run(() =>
                {
                    this.LogInfo("CalibrationFlow: Set calibration data for profile with name = " + profileName);
                    // Blocking on .Result happens inside Task.Run, so it ties up a pool thread
                    // rather than the caller's thread.
                    var resultCode = this.SetProfileCalibrationData(eyeTrackerUrl, profileName, numberOfCalibrationPoints, value).Result;

                    if (resultCode != ResultCode.Ok)
                    {
                        this.LogInfo($"Failed to set calibration data with result code {resultCode}");
                        return false;
                    }

                    // This step is reached only after the data was stored with Ok, so a failure
                    // here returns false even though the data is already written to the profile.
                    resultCode = this.SetCurrentProfile(profileName).Result;

                    if (resultCode != ResultCode.Ok)
                    {
                        this.LogInfo($"Failed to set current profile with result code {resultCode}");
                        return false;
                    }
                    return true;
                });
        }

        private Task<ResultCode> SetProfileCalibrationData(
            EyeTrackerUrl eyeTrackerUrl,
            string profileName,
            int numberOfCalibrationPoints,
            byte[] value)
        {
            return InteractionEngineUtils.InvokeAsyncInteractionEngineFunction(
                asyncDataHandler =>
                    {
                        this.LogInfo($"Set calibration data for profile {profileName}");
                        // The timestamp is local time formatted with the invariant culture, so its
                        // text does not depend on the user's regional settings; the eye tracker
                        // URL is rebuilt as a System.Uri from its string form.
                        _context.SetProfileCalibrationDataAsync(
                            profileName,
                            new Uri(eyeTrackerUrl.ToString()),
                            DateTime.Now.ToString(CultureInfo.InvariantCulture),
                            numberOfCalibrationPoints,
                            value,
                            asyncDataHandler);
                    });
        }

        private Task<ResultCode> SetCurrentProfile(string profileName)
        {
            return InteractionEngineUtils.InvokeAsyncInteractionEngineFunction(
                asyncDataHandler =>
                    {
                        this.LogInfo($"Set current profile {profileName}");
                        _context.SetCurrentProfileAsync(profileName, asyncDataHandler);
                    });
        }
    }
}
