/*
 * Puts the System.Diagnostics.Process members used here (start info, start, wait, close, exit
 * code, and redirected output and error reading) behind a disposable interface.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tobii.EyeTracking.ControlPanel.FirmwareUpgrade
{
    public interface IProcess : IDisposable
    {
        event DataReceivedEventHandler OutputDataReceived;
        event DataReceivedEventHandler ErrorDataReceived;

        int ExitCode { get; }

        ProcessStartInfo StartInfo { get; set; }
        StreamReader StandardError { get; }

        bool Start();
        void Close();
        bool WaitForExit(int milliseconds);
        void BeginOutputReadLine();
        void BeginErrorReadLine();
    }
}
