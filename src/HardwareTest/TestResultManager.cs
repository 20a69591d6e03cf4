/*
 * Appends one line per hardware test run to a text file under local application data, working on a
 * background task. The line combines the result and the test settings with the tracker's serial
 * number and firmware, which are read by briefly connecting to the tracker. It also includes the
 * installed bundle version taken from the registry uninstall entries. A null URL, a
 * TobiiApiException or a missing registry entry leaves the matching field empty instead of
 * stopping the write.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.StreamEngine;

namespace Tobii.EyeX.Configuration.HardwareTest
{
    public static class TestResultManager
    {
        private const string Delimiter = ", ";

        public static Task WriteTestResult(IConnectedEyeTrackerFactory connectedEyeTrackerFactory,
                                           bool passed,
                                           EyeTrackerUrl eyeTrackerUrl,
                                           int sampleTimeSeconds,
                                           int requiredSamples,
                                           int timeout)
        {
            // Device and file access run off the caller's thread. An exception that escapes shows
            // up as a faulted task.
            return Task.Run(() =>
            {
                tobii_device_info_t tobiiDeviceInfo = ReadEyeTrackerInfo(eyeTrackerUrl, connectedEyeTrackerFactory);

                WriteHardwareTestResultToFile(passed,
                                              tobiiDeviceInfo,
                                              sampleTimeSeconds,
                                              requiredSamples,
                                              timeout);
            });
        }
        
        private static tobii_device_info_t ReadEyeTrackerInfo(EyeTrackerUrl eyeTrackerUri, IConnectedEyeTrackerFactory connectedEyeTrackerFactory)
        {
            if (eyeTrackerUri == null)
            {
                // A default struct has null strings, and string.Format writes those as nothing.
                return new tobii_device_info_t();
            }

            try
            {
                // The connection is disposed as soon as the info has been read, so the tracker is
                // held only briefly.
                using (var tracker = connectedEyeTrackerFactory.CreateConnectedEyeTracker(eyeTrackerUri))
                {
                    return tracker?.GetDeviceInfo() ?? new tobii_device_info_t();
                }
            }
            catch (TobiiApiException)
            {
                // This happens if the eyetracker is already used by someone else
                return new tobii_device_info_t();
            }
        }

        private static void WriteHardwareTestResultToFile(bool passed,
                                                          tobii_device_info_t deviceInfo,
                                                          int sampleTimeSeconds,
                                                          int requiredSamples,
                                                          int timeoutSeconds)
        {
            string passedText = passed ? "PASS" : "FAIL";
            string serialNumber = deviceInfo.serial_number;
            string firmwareVersion = deviceInfo.firmware_version;
            // configToolVersion == the "bundle version" i.e. the long version as seen in Control Panel (Windows).
            string configToolVersion = GetBundleVersion();
            // UTC time in the invariant culture, with a two-digit month and day and an hour
            // without a leading zero.
            string formatedUtcTimeNow = DateTime.UtcNow.ToString("MM/dd/yyyy H:mm:ss", CultureInfo.InvariantCulture);

            // Produces one line such as "PASS, Date=..., Required Samples=40samples, Sample
            // Time=2s, Timeout=10s, Serial number=..., Firmware version=..., Tobii EyeX
            // version=...", ending with a newline so each run adds its own line.
            string contents = string.Format(
                CultureInfo.InvariantCulture,
                "{0}{1}Date={2}{1}Required Samples={3}samples{1}Sample Time={4}s{1}Timeout={5}s{1}Serial number={6}{1}Firmware version={7}{1}Tobii EyeX version={8}{9}",
                passedText,
                Delimiter,
                formatedUtcTimeNow,
                requiredSamples,
                sampleTimeSeconds,
                timeoutSeconds,
                serialNumber,
                firmwareVersion,
                configToolVersion,
                Environment.NewLine);
            
            // Appending keeps earlier results. AppendAllText creates the file if it is missing,
            // but it throws if the Tobii folder does not exist.
            var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Tobii", "hardwareTestResult.txt");

            File.AppendAllText(filePath, contents);
        }

        private static string GetBundleVersion()
        {
            string uninstallRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            // Scans the uninstall entries under the local machine hive. It returns the
            // DisplayVersion of the first entry whose DisplayName contains the product text, in
            // the order GetSubKeyNames gives.
            using (RegistryKey uninstallRegistryKey = Registry.LocalMachine.OpenSubKey(uninstallRegistryPath))
            {
                if (uninstallRegistryKey != null)
                {
                    foreach (var registrySubKeyName in uninstallRegistryKey.GetSubKeyNames())
                    {
                        using (RegistryKey registrySubKey = uninstallRegistryKey?.OpenSubKey(registrySubKeyName))
                        {
                            try
                            {
                                if (registrySubKey?
                                        .GetValue("DisplayName")?
                                        .ToString()
                                        .Contains("Tobii Eye Tracking") == true)
                                {
                                    return registrySubKey.GetValue("DisplayVersion").ToString();
                                }
                            }
                            catch (Exception)
                            {
                                // The key we tried to read to check if this is the right key did't exist or was formatted
                                // in a way we don't expect (e.g. not convertible to string). Either way, just continue to
                                // the next key.
                                continue;
                            }
                        }
                }
                }
            }

            // With no matching entry, the version field is written empty.
            return string.Empty;
        }
    }
}
