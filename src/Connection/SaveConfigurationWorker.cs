/*
 * Saves a display-mapping result in the background. Start checks its inputs on the calling thread,
 * then starts a background worker. If the tracker allows it, the worker writes the display area to
 * the tracker, retrying, and then stores the monitor id, default tracker URL and mapping in the
 * configuration. A failure stops the remaining steps and leaves a localized message in the error
 * field. Completed then reports success only when that message is empty and no exception escaped
 * the worker. Stop asks for cancellation, which the worker checks between steps.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Globalization;
using Tobii.Common.Logging;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Common.Localization;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Configuration.EyeTrackerConnection;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.Connection
{
    /// <summary>
    /// Worker class performing saving of configuration based on input data.
    /// </summary>
    public class SaveConfigurationWorker : DisposableBase
    {

        private readonly ITetConfigNativeMethods _nativeMethods;

        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly Config.IConfigurationProvider _configurationProvider;
        /// <summary>
        /// Wired once in the constructor and reused by every Start; Dispose sets it to null.
        /// </summary>
        private IBackgroundWorker _saveEyeTrackerAndMonitorInfoBackgroundWorker;

        /// <summary>
        /// An empty value means no step failed; otherwise it holds the localized message for the
        /// failed step.
        /// </summary>
        private string _error;
        /// <summary>
        /// Set by Start on the calling thread and read by the worker thread while it saves.
        /// </summary>
        private CachedEyeTrackerData _eyeTrackerData;
        private Config.PhysicalMonitorInstanceId _physicalMonitorInstanceId;
        private EyeTrackerToMonitorMapping _eyeTrackerToMonitorMapping;

        public SaveConfigurationWorker(IMachine machine, Config.IConfigurationProvider configurationProvider)
        {
            _nativeMethods = machine.TetConfigNativeMethods;
            _configurationProvider = configurationProvider;
            _connectedEyeTrackerFactory = machine.ConnectedEyeTrackerFactory;
            // Create the backgroundworker for saving pairing information to the eye tracker and the monitor EDID
            _saveEyeTrackerAndMonitorInfoBackgroundWorker = machine.BackgroundWorkerFactory.CreateLocalizableBackgroundWorker();
            _saveEyeTrackerAndMonitorInfoBackgroundWorker.DoWork += DoSavingTrackerAndMonitorInfo;
            _saveEyeTrackerAndMonitorInfoBackgroundWorker.RunWorkerCompleted += SaveEyeTrackerAndMonitorInfoCompleted;
            // Needed for Stop's CancelAsync to take effect.
            _saveEyeTrackerAndMonitorInfoBackgroundWorker.WorkerSupportsCancellation = true;
        }

        public event EventHandler<GenericEventArgs<bool>> Completed;

        public void Start(CachedEyeTrackerData eyeTrackerData, Config.PhysicalMonitorInstanceId monitorInstanceId, EyeTrackerToMonitorMapping monitorMapping)
        {
            // Cleared before validation so an error from an earlier run cannot mark this run as
            // failed.
            _error = string.Empty;

            if (eyeTrackerData == null)
            {
                throw new ArgumentNullException("eyeTrackerData");
            }
            if (monitorInstanceId == null)
            {
                throw new ArgumentNullException("monitorInstanceId");
            }
            if (monitorMapping == null)
            {
                throw new ArgumentNullException("monitorMapping");
            }
            // Check that we have model-name, device-id and an Uri before continuing
            _eyeTrackerData = eyeTrackerData;
            _physicalMonitorInstanceId = monitorInstanceId;
            _eyeTrackerToMonitorMapping = monitorMapping;

            // These checks throw on the calling thread before the worker starts, so a rejected
            // Start raises no Completed.
            if (String.IsNullOrEmpty(_eyeTrackerData.ModelName))
            {
                throw new InvalidOperationException("SaveConfigurationPageModel: Eye tracker model name is undefined.");
            }

            if (String.IsNullOrEmpty(_eyeTrackerData.ProductId))
            {
                throw new InvalidOperationException("SaveConfigurationPageModel: Eye tracker product id is undefined.");
            }

            if (_eyeTrackerData.EyeTrackerUrl == null)
            {
                throw new InvalidOperationException("SaveConfigurationPageModel: Eye tracker URI is undefined.");
            }
            // A display area equal to its type's default counts as never set and is rejected.
            if (_eyeTrackerToMonitorMapping.DisplayArea == default(DisplayArea))
            {
                throw new InvalidOperationException("SaveConfigurationPageModel: DisplayArea is undefined.");
            }

            // Returns at once; the outcome arrives through Completed.
            _saveEyeTrackerAndMonitorInfoBackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Only requests cancellation; the worker checks it between steps. Completed is still
        /// raised, and success is reported whenever no error text was set and no exception escaped.
        /// </summary>
        public bool Stop()
        {
            // Calling Stop while idle does nothing, and the result is true in every case.
            if (_saveEyeTrackerAndMonitorInfoBackgroundWorker.IsBusy)
            {
                _saveEyeTrackerAndMonitorInfoBackgroundWorker.CancelAsync();
            }
            return true;
        }

        protected override void Dispose(bool disposeManaged)
        {
            // Dispose of the worker thread used for getting and storing information to and from the PCS
            if (_saveEyeTrackerAndMonitorInfoBackgroundWorker != null)
            {
                // Handlers are detached before disposal so the disposed worker can no longer reach
                // this object.
                _saveEyeTrackerAndMonitorInfoBackgroundWorker.RunWorkerCompleted -= SaveEyeTrackerAndMonitorInfoCompleted;
                _saveEyeTrackerAndMonitorInfoBackgroundWorker.DoWork -= DoSavingTrackerAndMonitorInfo;
                _saveEyeTrackerAndMonitorInfoBackgroundWorker.Dispose();
                // Prevent using once we have disposed of it
                _saveEyeTrackerAndMonitorInfoBackgroundWorker = null;
            }
        }

        private void SaveEyeTrackerAndMonitorInfoCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            RaiseCompleted(sender, e);
        }

        private void DoSavingTrackerAndMonitorInfo(object sender, DoWorkEventArgs e)
        {
            // Cancellation before any work saves nothing and leaves the error empty, so Completed
            // reports success.
            if (_saveEyeTrackerAndMonitorInfoBackgroundWorker.CancellationPending)
            {
                return;
            }

            // Store EyeTracker info to the eye tracker, if allowed
            if (_eyeTrackerData.IsXConfigWritable)
            {
                var isStoreSuccessful = StoreDisplayAreaToEyeTracker();
                if (!isStoreSuccessful)
                {
                    // A failed tracker write ends the work here, so nothing reaches the
                    // configuration store.
                    _error = LanguageResources.SaveConfiguration_MessageBody_ErrorEyeTrackerSetDisplayAreaException;
                    return;
                }
            }
            // This check sits between the two steps, so a cancellation after a successful tracker
            // write skips the configuration save.
            if (_saveEyeTrackerAndMonitorInfoBackgroundWorker.CancellationPending)
            {
                return;
            }
            // Store monitor and eye tracker mapping info to registry
            SaveConfigurationsInRegistry();
        }

        /// <summary>
        /// Stores displayarea data into eye tracker
        /// </summary>
        /// <returns></returns>
        private bool StoreDisplayAreaToEyeTracker()
        {
            // Worked example: a tracker that never connects fails all 5 tries, and each failure
            // sleeps 1 s, so the method returns false after about 5 s of sleeping. Success on the
            // third try returns true after 2 sleeps.
            const int numberOfTries = 5;
            var result = true;
            for (var i = 0; i < numberOfTries; i++)
            {
                // Reset on each try so a failure on an earlier try does not mark a later
                // successful one as failed.
                result = true;
                try
                {
                    // A new connection is made and disposed on each try, with the URL rebuilt from
                    // the original string.
                    using (var eyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(new EyeTrackerUrl(_eyeTrackerData.EyeTrackerUrl.OriginalString)))
                    {
                        // No tracker counts as a failed try and is retried like an exception.
                        if (eyeTracker == null)
                        {
                            result = false;
                        }

                        if (eyeTracker != null)
                        {
                            eyeTracker.SetDisplayArea(_eyeTrackerToMonitorMapping.DisplayArea);
                        }
                    }
                }
                catch (TobiiApiException ce)
                {
                    // Only TobiiApiException is caught and retried. Other exceptions leave the
                    // worker and show up as Error in the completion arguments, which makes
                    // Completed report failure.
                    this.LogError(string.Format(CultureInfo.CurrentCulture, "PageFlow: TobiiApiException occurred while saving display area to eyetracker with uri {0} '{1}'.", _eyeTrackerData.EyeTrackerUrl, ce));
                    result = false;
                }

                if (result)
                {
                    break;
                }

                if (_saveEyeTrackerAndMonitorInfoBackgroundWorker.CancellationPending)
                {
                    // A cancellation during the retries returns true, so no error text is set. The
                    // worker's next cancellation check then skips the configuration save.
                    return true;
                }

                Thread.Sleep(1000);
            }

            return result;
        }

        private void SaveConfigurationsInRegistry()
        {
            try
            {
                // The three writes run in this order, and an exception stops the rest. A failure
                // in the mapping Save therefore leaves the monitor id and default URL already
                // written.
                _configurationProvider.SetPhysicalMonitorInstanceId(_eyeTrackerData.EyeTrackerUrl, _physicalMonitorInstanceId);
                _configurationProvider.SetDefaultEyeTrackerUrl(_eyeTrackerData.EyeTrackerUrl);
                _eyeTrackerToMonitorMapping.Save(_nativeMethods);
            }
            catch (ConfigurationException ce)
            {
                // Every exception type takes the same path: it is logged and the internal-error
                // message is set.
                HandleSaveConfigurationsError(ce);
            }
            catch (InvalidOperationException ioe)
            {
                HandleSaveConfigurationsError(ioe);
            }
            catch (Exception e)
            {
                HandleSaveConfigurationsError(e);
            }
        }

        private void HandleSaveConfigurationsError(Exception ex)
        {
            var errorMessage = String.Format(
                CultureInfo.CurrentCulture,
                "PageFlow: Exception occurred while saving configration for eye tracker with Uri: {0}, '{1}'.",
                _eyeTrackerData.EyeTrackerUrl,
                ex);
            // The exception text is in the message either way, and a non-null exception is also
            // passed to the logger.
            if (ex != null)
            {
                this.LogError(errorMessage, ex);
            }
            else
            {
                this.LogError(errorMessage);
            }
            // A failure here overwrites any earlier error text with the internal-error message.
            _error = LanguageResources.SaveConfiguration_MessageBody_ErrorInternalError;
        }

        private void RaiseCompleted(object sender, RunWorkerCompletedEventArgs eventArg)
        {
            // With no subscribers the outcome is not reported anywhere.
            if (Completed != null)
            {
                // Success needs an empty error text and no exception escaped from DoWork (one is
                // carried in the event arguments).
                var success = eventArg.Error == null && String.IsNullOrEmpty(_error);
                Completed(this, new GenericEventArgs<bool>(success));
            }
        }
    }
}
