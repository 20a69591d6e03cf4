/*
 * Acts as the upgrade program for IProcess users without launching anything. Start always
 * succeeds. WaitForExit sleeps for the configured time, sends one line of output and reports exit.
 * ExitCode turns the chosen result type back into the exit code that FirmwareUpgradeModel maps to
 * that same result.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Tobii.EyeTracking.ControlPanel.FirmwareUpgrade;
using Tobii.EyeX.Common;
using Tobii.EyeX.Configuration.Common.SampleDataUtil;

namespace Tobii.EyeX.Configuration.FirmwareUpgrade
{
    public class SimulatedFirmwareUpgradeProcess : DisposableBase, IProcess
    {
        /// <summary>
        /// Milliseconds that WaitForExit sleeps; the wait time passed by the caller is ignored.
        /// </summary>
        private readonly int _timeout;
        private readonly FirmwareUpgradeResultType _resultTypeToReturn;

        public SimulatedFirmwareUpgradeProcess(int timeout, FirmwareUpgradeResultType resultTypeToReturn)
        {
            _timeout = timeout;
            _resultTypeToReturn = resultTypeToReturn;
        }

        public event DataReceivedEventHandler OutputDataReceived;

        // Required by the IProcess interface, but never raised by the simulation.
        public event DataReceivedEventHandler ErrorDataReceived
        {
            add { }
            remove { }
        }

        public int ExitCode
        {
            get
            {
                // Only Success, ConnectionError and PackageError survive FirmwareUpgradeModel's
                // mapping unchanged. Any other type returns 1, which the model reads as Error.
                switch (_resultTypeToReturn)
                {
                    case FirmwareUpgradeResultType.Success:
                        return 0;

                    case FirmwareUpgradeResultType.ConnectionError:
                        return -1;

                    case FirmwareUpgradeResultType.PackageError:
                        return -2;

                    default:
                        return 1;
                }
            }
        }

        public ProcessStartInfo StartInfo { get; set; }

        public StreamReader StandardError
        {
            // Each read of this property creates a fresh reader over a DummyStream.
            get { return new StreamReader(new DummyStream()); }
        }

        public void BeginOutputReadLine() { }

        public void BeginErrorReadLine() { }

        public void Close() { }

        public bool WaitForExit(int milliseconds)
        {
            // Blocks the calling thread, such as the model's worker thread, for the full
            // configured time, then always reports that the process exited.
            Thread.Sleep(_timeout);
            OnOutputDataReceived(DummyDataReceivedEventArgsFactory.Create("Test data."));

            return true;
        }

        public bool Start()
        {
            return true;
        }

        protected override void Dispose(bool isDisposingManagedResources)
        {
            // Nothing to do.
        }

        private void OnOutputDataReceived(DataReceivedEventArgs e)
        {
            DataReceivedEventHandler handler = OutputDataReceived;
            if (handler != null) handler(this, e);
        }
    }
}
