/*
 * Wraps one System.Diagnostics.Process behind IProcess, forwarding its members and re-raising its
 * output and error line events with this wrapper as sender. The constructor subscribes to the
 * inner events for the wrapper's lifetime. Start records whether the process started, and Close
 * disposes the wrapper, cancelling the asynchronous reads only after a successful start.
 */
using System;
using System.Diagnostics;
using System.IO;
using Tobii.EyeTracking.ControlPanel.FirmwareUpgrade;
using Tobii.EyeX.Common;

namespace Tobii.EyeX.Configuration.FirmwareUpgrade
{
    public class FirmwareUpgradeProcess : DisposableBase, IProcess
    {
        private readonly Process _process;
        /// <summary>
        /// Set by Start; Dispose attempts the read cancellations only when it is true.
        /// </summary>
        private bool _processStarted;

        public FirmwareUpgradeProcess()
        {
            _process = new Process();
            _process.OutputDataReceived += OutputDataReceivedHandler;
            _process.ErrorDataReceived += ErrorDataReceivedHandler;
        }

        public event DataReceivedEventHandler OutputDataReceived;

        public event DataReceivedEventHandler ErrorDataReceived;

        public int ExitCode
        {
            // Process throws here if the process has not exited or was never started.
            get { return _process.ExitCode; }
        }

        public ProcessStartInfo StartInfo
        {
            get { return _process.StartInfo; }
            // Must be set before Start; FirmwareUpgradeModel assigns a new one on each run.
            set { _process.StartInfo = value; }
        }

        public StreamReader StandardError
        {
            get { return _process.StandardError; }
        }

        public void Close()
        {
            // Close and Dispose do the same work here.
            Dispose(true);
        }

        public bool WaitForExit(int milliseconds)
        {
            return _process.WaitForExit(milliseconds);
        }

        public bool Start()
        {
            // The result is kept so that disposal knows asynchronous reads may be active.
            _processStarted = _process.Start();
            return _processStarted;
        }

        public void BeginOutputReadLine()
        {
            _process.BeginOutputReadLine();
        }

        public void BeginErrorReadLine()
        {
            _process.BeginErrorReadLine();
        }

        protected override void Dispose(bool isDisposingManagedResources)
        {
            if (isDisposingManagedResources)
            {
                try
                {
                    if (_processStarted)
                    {
                        // If the event was attached but the process wasn't started
                        // CancelErrorRead would throw an exception.
                        _process.CancelOutputRead();
                        // If output reading was never begun, CancelOutputRead throws, this line is
                        // skipped, and the catch below absorbs the exception.
                        _process.CancelErrorRead();
                    }
                }
                catch (InvalidOperationException)
                {
                    // Process was not started, has no asynchronous reading enabled, or reading was already canceled.
                }

                // Detaching the inner handlers stops late lines from reaching subscribers of this
                // wrapper.
                _process.OutputDataReceived -= OutputDataReceivedHandler;
                _process.ErrorDataReceived -= ErrorDataReceivedHandler;

                // Releases the handle; Process.Close does not end a process that is still running.
                _process.Close();
            }
        }

        private void OutputDataReceivedHandler(object sender, DataReceivedEventArgs dataReceivedEventArgs)
        {
            // Re-raised so subscribers see the wrapper, not the inner Process, as the sender.
            RaiseOutputDataReceivedEvent(dataReceivedEventArgs);
        }

        private void ErrorDataReceivedHandler(object sender, DataReceivedEventArgs dataReceivedEventArgs)
        {
            RaiseErrorDataReceivedEvent(dataReceivedEventArgs);
        }

        private void RaiseOutputDataReceivedEvent(DataReceivedEventArgs e)
        {
            DataReceivedEventHandler handler = OutputDataReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void RaiseErrorDataReceivedEvent(DataReceivedEventArgs e)
        {
            DataReceivedEventHandler handler = ErrorDataReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
