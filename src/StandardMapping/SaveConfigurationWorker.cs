/*
 * Persists a finished mapping in two stages on a pool thread. First it writes the display area to
 * the eye tracker, with retries. Then it records the monitor id and the default tracker URL
 * through the configuration provider, and saves the mapping through the native methods. The second
 * stage runs only if the first succeeds and the token is not cancelled by then. Failures are
 * logged and reported as a false result instead of being thrown.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class SaveConfigurationWorker
    {
        private readonly ITetConfigNativeMethods _nativeMethods;
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly IConfigurationProvider _configurationProvider;

        public SaveConfigurationWorker(IConnectedEyeTrackerFactory connectedEyeTrackerFactory, ITetConfigNativeMethods tetConfigNativeMethods, IConfigurationProvider configurationProvider)
        {
            _nativeMethods = tetConfigNativeMethods;
            _configurationProvider = configurationProvider;
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
        }

        public Task<bool> TrySaveTrackerAndMonitorInfo(CachedEyeTrackerData eyeTrackerData, PhysicalMonitorInstanceId monitorInstanceId,
            DisplayHandling.EyeTrackerToMonitorMapping monitorMapping, CancellationToken cancellationToken)
        {
            // Because the token is passed to Task.Run, a token cancelled before the work starts
            // yields a cancelled task rather than a false result.
            return Task.Run(
                () =>
                {
                    if (!TryStoreDisplayAreaToEyeTracker(eyeTrackerData, monitorMapping, cancellationToken))
                    {
                        return false;
                    }
                    // Also catches a cancellation that made TryStoreDisplayAreaToEyeTracker return
                    // true early, turning it into false.
                    if (cancellationToken.IsCancellationRequested) { return false; }
                    return TrySaveConfigurationsInRegistry(eyeTrackerData, monitorInstanceId, monitorMapping);
                }, cancellationToken);
        }

        /// <summary>
        /// Makes up to 5 attempts, one second apart. An attempt fails on a null tracker or a
        /// TobiiApiException, while any other exception ends the loop at once with false. For
        /// example, two TobiiApiExceptions followed by a good write return true after about 2
        /// seconds of sleeping. A cancelled token stops retrying and returns true.
        /// </summary>
        private bool TryStoreDisplayAreaToEyeTracker(CachedEyeTrackerData eyeTrackerData,
            DisplayHandling.EyeTrackerToMonitorMapping monitorMapping, CancellationToken cancellationToken)
        {
            bool result = true;
            for (var i = 0; i < 5; i++)
            {
                // Reset on each pass so a failure from the previous attempt does not carry over.
                result = true;
                try
                {
                    // Each attempt builds a fresh connection from the URL's original string, and
                    // it is disposed when the attempt ends.
                    using (IConnectedEyeTracker eyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(new EyeTrackerUrl(eyeTrackerData.EyeTrackerUrl.OriginalString)))
                    {
                        // A null tracker only marks the attempt failed: the log line still runs,
                        // and the null-conditional call skips the write.
                        if (eyeTracker == null)
                        {
                            result = false;
                        }
                        this.LogInfo(string.Format(CultureInfo.InvariantCulture, "Write calculated display area to tracker UL {0}, UR {1}, LL {2}", monitorMapping.DisplayArea.TopLeft, monitorMapping.DisplayArea.TopRight, monitorMapping.DisplayArea.BottomLeft));
                        eyeTracker?.SetDisplayArea(monitorMapping.DisplayArea);
                    }
                }
                catch (TobiiApiException e)
                {
                    this.LogError(string.Format(CultureInfo.CurrentCulture, "PageFlow: TobiiApiException occurred while saving display area to eyetracker with uri {0} '{1}'.", eyeTrackerData.EyeTrackerUrl, e));
                    result = false;
                }
                catch (Exception e)
                {
                    this.LogError("Failed to store display area " + e);
                    return false;
                }

                if (result)
                {
                    return true;
                }
                if (cancellationToken.IsCancellationRequested)
                {
                    return true;
                }
                Thread.Sleep(1000);
            }
            // Reached only after all 5 attempts fail, so the value here is false.
            return result;
        }

        private void LogSaveConfigurationsError(Uri eyeTrackerUri, Exception ex)
        {
            string message = String.Format(CultureInfo.CurrentCulture, "PageFlow: Exception occurred while saving confiugration for eye tracker with Uri: {0}, '{1}'.", eyeTrackerUri, ex);
            // The exception is also handed to the logger when one is given. The message already
            // embeds it either way.
            if (ex != null)
                this.LogError(message, ex);
            else
                this.LogError(message);
        }

        /// <summary>
        /// Records the monitor id for the tracker, makes the tracker the default, and then saves
        /// the mapping through its own Save override. The first exception skips the remaining steps
        /// and yields false.
        /// </summary>
        private bool TrySaveConfigurationsInRegistry(CachedEyeTrackerData eyeTrackerData, PhysicalMonitorInstanceId monitorInstanceId, DisplayHandling.EyeTrackerToMonitorMapping monitorMapping)
        {
            try
            {
                _configurationProvider.SetPhysicalMonitorInstanceId(eyeTrackerData.EyeTrackerUrl, monitorInstanceId);
                _configurationProvider.SetDefaultEyeTrackerUrl(eyeTrackerData.EyeTrackerUrl);
                monitorMapping.Save(_nativeMethods);
                return true;
            }
            catch (ConfigurationException ex)
            {
                LogSaveConfigurationsError(eyeTrackerData.EyeTrackerUrl, ex);
            }
            catch (InvalidOperationException ex)
            {
                LogSaveConfigurationsError(eyeTrackerData.EyeTrackerUrl, ex);
            }
            catch (Exception ex)
            {
                LogSaveConfigurationsError(eyeTrackerData.EyeTrackerUrl, ex);
            }
            return false;
        }
    }
}
