/*
 * Runs a firmware upgrade by launching an external upgrade program through an IProcess on an
 * IBackgroundWorker, and reports the outcome through events. RunFirmwareUpgrade validates its
 * input, stores the package, tracker URI and timeout in fields, and starts the worker. On the
 * worker thread, DoFirmwareUpgrade reads those fields, starts the process, waits up to the
 * timeout, and maps the exit code into _resultType. CompletedFirmwareUpgrade then closes the
 * process and raises FirmwareUpgradeCompleted with that result. Only one upgrade runs at a time; a
 * call made while the worker is busy is answered at once with StartError.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Tobii.Common.Logging;
using Tobii.EyeTracking.ControlPanel.FirmwareUpgrade;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.FirmwareUpgrade
{
    public class FirmwareUpgradeModel : DisposableBase, IFirmwareUpgrade
    {
        /// <summary>
        /// Given without a directory, so the launch looks the program up at start time instead of
        /// using a fixed location.
        /// </summary>
        private const string FirmwareUpgradeExePath = "FWUpgrade32.exe";
        private readonly IBackgroundWorker _backgroundWorker;
        private readonly IProcess _process;

        /// <summary>
        /// Written on the worker thread by DoFirmwareUpgrade and read afterwards by
        /// CompletedFirmwareUpgrade to build the completed event.
        /// </summary>
        private FirmwareUpgradeResultType _resultType;

        /// <summary>
        /// Run parameters copied in by RunFirmwareUpgrade so that DoFirmwareUpgrade can read them
        /// on the worker thread.
        /// </summary>
        private Uri _eyeTrackerUri;
        private string _packageFileName;
        private TimeSpan _timeout;

        public FirmwareUpgradeModel(IBackgroundWorker backgroundWorker, IProcess process)
        {
            ValidateConstructorInput(backgroundWorker, process);

            _backgroundWorker = backgroundWorker;
            // These subscriptions stay for the object's lifetime until Dispose removes them.
            _backgroundWorker.DoWork += DoFirmwareUpgrade;
            _backgroundWorker.RunWorkerCompleted += CompletedFirmwareUpgrade;

            _process = process;

            _resultType = FirmwareUpgradeResultType.Unknown;
            _eyeTrackerUri = null;
            _packageFileName = string.Empty;
            _timeout = TimeSpan.Zero;
        }

        public event EventHandler FirmwareUpgradeStarted;
        public event EventHandler<FirmwareUpgradeEventArgs> FirmwareUpgradeCompleted;

        public void RunFirmwareUpgrade(string packageFile, Uri eyeTrackerUri, TimeSpan timeout)
        {
            this.LogInfo("FirmwareUpgradeModel: Run firmware upgrade");

            // Checked before validation, so a call made while busy gets StartError even when its
            // arguments are invalid.
            if (_backgroundWorker.IsBusy)
            {
                this.LogInfo("FirmwareUpgradeModel: Run firmware upgrade called though already busy, returns..");

                // The running upgrade's result is left alone; StartError goes to this call only.
                RaiseFirmwareUpgradeCompletedEvent(FirmwareUpgradeResultType.StartError);

                return;
            }

            // Throws on an empty package name, a null URI or a non-positive timeout. The fields
            // are overwritten only after this passes.
            ValidateRunUpgradeInput(packageFile, eyeTrackerUri, timeout);

            // Reset so a result left over from an earlier run cannot leak into this run's
            // completed event.
            _resultType = FirmwareUpgradeResultType.Unknown;
            _eyeTrackerUri = eyeTrackerUri;
            _packageFileName = packageFile;
            _timeout = timeout;

            // Returns at once; the result arrives later through FirmwareUpgradeCompleted.
            _backgroundWorker.RunWorkerAsync();
        }

        protected override void Dispose(bool isDisposingManagedResources)
        {
            this.LogInfo("FirmwareUpgradeModel.Dispose");

            // Called from the finalizer path, where managed objects are left untouched.
            if (!isDisposingManagedResources)
            {
                return;
            }

            if (_process != null)
            {
                // Detaches the handlers that DoFirmwareUpgrade attached, then closes the process.
                _process.OutputDataReceived -= OutputDataReceivedHandler;
                _process.ErrorDataReceived -= ErrorDataReceivedHandler;
                _process.Close();
            }

            if (_backgroundWorker != null)
            {
                _backgroundWorker.DoWork -= DoFirmwareUpgrade;
                _backgroundWorker.RunWorkerCompleted -= CompletedFirmwareUpgrade;
            }
        }

        private static void ValidateConstructorInput(IBackgroundWorker backgroundWorker, IProcess process)
        {
            if (backgroundWorker == null)
            {
                throw new ArgumentNullException("backgroundWorker");
            }

            if (process == null)
            {
                throw new ArgumentNullException("process");
            }
        }

        private static void ValidateRunUpgradeInput(string packageFileName, Uri eyeTrackerUri, TimeSpan timeout)
        {
            if (string.IsNullOrEmpty(packageFileName))
            {
                throw new ArgumentNullException("packageFileName");
            }

            if (eyeTrackerUri == null)
            {
                throw new ArgumentNullException("eyeTrackerUri");
            }

            // Zero is rejected along with negative values; for example, TimeSpan.Zero throws.
            if (timeout.TotalSeconds <= TimeSpan.Zero.TotalSeconds)
            {
                throw new ArgumentException("Timeout can not be less than 0 seconds.");
            }
        }

        private void DoFirmwareUpgrade(object sender, DoWorkEventArgs e)
        {
            this.LogInfo("FirmwareUpgradeModel: Do firmware upgrade started");

            // Each argument is wrapped in quotes so a path with spaces stays one argument. The URI
            // comes first, exactly as originally given, then the package path.
            string firmwareUpgradeExeArgs = string.Format(CultureInfo.CurrentCulture,
                                                          "\"{0}\" \"{1}\"",
                                                          _eyeTrackerUri.OriginalString,
                                                          _packageFileName);

            // Output and error are redirected, with no shell and no window, so their lines reach
            // the handlers below and get logged.
            _process.StartInfo = new ProcessStartInfo
                                     {
                                         FileName = FirmwareUpgradeExePath,
                                         UseShellExecute = false,
                                         CreateNoWindow = true,
                                         RedirectStandardOutput = true,
                                         RedirectStandardError = true,
                                         Arguments = firmwareUpgradeExeArgs,
                                     };

            // These handlers are removed before they are added, so each run leaves one subscription
            // of each, which Dispose removes.
            _process.OutputDataReceived -= OutputDataReceivedHandler;
            _process.OutputDataReceived += OutputDataReceivedHandler;
            _process.ErrorDataReceived -= ErrorDataReceivedHandler;
            _process.ErrorDataReceived += ErrorDataReceivedHandler;

            bool hasExited;
            try
            {
                this.LogInfo("FirmwareUpgradeModel: Starting firmware upgrade process with arguments " + firmwareUpgradeExeArgs);

                // A false return becomes StartError; FirmwareUpgradeStarted is not raised, but the
                // completed event still follows from the worker.
                if (!_process.Start())
                {
                    _resultType = FirmwareUpgradeResultType.StartError;
                    return;
                }

                // Raised on the worker thread, after the process has started and before the wait.
                RaiseFirmwareUpgradeStartedEvent();

                // Asynchronous reads can begin only after Start. They feed
                // OutputDataReceivedHandler and ErrorDataReceivedHandler line by line.
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();

                // The cast drops fractional milliseconds; for example, a 2.5-minute timeout waits
                // 150000 ms. A false return means the time ran out.
                hasExited = _process.WaitForExit((int)_timeout.TotalMilliseconds);
            }
            catch (InvalidOperationException exc)
            {
                // Start and the read calls can throw these. The run then ends as Error instead of
                // failing the worker.
                HandleException(exc);
                return;
            }
            catch (Win32Exception exc)
            {
                HandleException(exc);
                return;
            }

            // On a timeout the result is Error and ExitCode is never read, since a process still
            // running has no exit code.
            if (!hasExited)
            {
                _resultType = FirmwareUpgradeResultType.Error;
                return;
            }

            // Maps the upgrade program's exit codes to result types, with several codes sharing
            // one type. For example, -1 and -3 both give ConnectionError, and any unlisted code,
            // such as -6, gives Error.
            switch (_process.ExitCode)
            {
                case 0:
                    _resultType = FirmwareUpgradeResultType.Success;
                    break;
                case -1:
                    _resultType = FirmwareUpgradeResultType.ConnectionError;
                    break;
                case -2:
                    _resultType = FirmwareUpgradeResultType.PackageError;
                    break;
                case -3:
                    _resultType = FirmwareUpgradeResultType.ConnectionError;
                    break;
                case -4:
                    _resultType = FirmwareUpgradeResultType.PackageError;
                    break;
                case -5:
                    _resultType = FirmwareUpgradeResultType.PackageError;
                    break;
                case -7:
                    _resultType = FirmwareUpgradeResultType.OldFirmware;
                    break;
                default:
                    _resultType = FirmwareUpgradeResultType.Error;
                    break;
            }
        }

        private void OutputDataReceivedHandler(object sender, DataReceivedEventArgs dataReceivedEventArgs)
        {
            // Called for each line of standard output; Data is null when the stream ends.
            this.LogInfo(string.Format(CultureInfo.InvariantCulture, "FirmwareUpgradeModel: From FirmwareUpgradeModel.exe: {0}", dataReceivedEventArgs.Data));
        }

        private void ErrorDataReceivedHandler(object sender, DataReceivedEventArgs dataReceivedEventArgs)
        {
            this.LogError(string.Format(CultureInfo.CurrentCulture, "FirmwareUpgradeModel: From FirmwareUpgradeModel.exe: {0}", dataReceivedEventArgs.Data));
        }

        /// <summary>
        /// Shared by both catch blocks: it logs the message and marks the run as Error.
        /// </summary>
        private void HandleException(Exception exc)
        {
            this.LogError(string.Format(CultureInfo.InvariantCulture, "FirmwareUpgradeModel: Error while executing firmware upgrade {0}", exc.Message));

            _resultType = FirmwareUpgradeResultType.Error;
        }

        private void CompletedFirmwareUpgrade(object sender, RunWorkerCompletedEventArgs e)
        {
            this.LogInfo("FirmwareUpgradeModel: Completed firmware upgrade");

            // An exception that escaped DoFirmwareUpgrade shows up here as e.Error and overrides
            // whatever result had been set.
            if (e.Error != null)
            {
                this.LogError(string.Format(CultureInfo.CurrentCulture, "FirmwareUpgradeModel: DoFirmwareUpgrade failed : '{0}'.", e.Error));
                _resultType = FirmwareUpgradeResultType.Error;
            }
            // The process is closed after every run, whatever its outcome, before listeners hear
            // the result.
            _process.Close();

            RaiseFirmwareUpgradeCompletedEvent(_resultType);
        }

        private void RaiseFirmwareUpgradeStartedEvent()
        {
            EventHandler handler = FirmwareUpgradeStarted;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void RaiseFirmwareUpgradeCompletedEvent(FirmwareUpgradeResultType resultType)
        {
            // Copying the delegate first means a handler unsubscribing between the check and the
            // call cannot cause a null call.
            EventHandler<FirmwareUpgradeEventArgs> handler = FirmwareUpgradeCompleted;
            if (handler != null)
            {
                handler(this, new FirmwareUpgradeEventArgs(resultType));
            }
        }
    }
}
