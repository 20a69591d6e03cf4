namespace Tobii.EyeX.Configuration.Tests.FirmwareUpgrade
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Tobii.EyeTracking.ControlPanel.FirmwareUpgrade;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.FirmwareUpgrade;
    using Xunit;

    /// <summary>
    ///     The firmware upgrade runs the upgrade tool on a background worker and turns how the tool
    ///     ended into the upgrade's result.
    /// </summary>
    public class FirmwareUpgradeModelTests
    {
        [Theory]
        [InlineData(true, 0, FirmwareUpgradeResultType.Success)]
        [InlineData(true, -1, FirmwareUpgradeResultType.ConnectionError)]
        [InlineData(true, -3, FirmwareUpgradeResultType.ConnectionError)]
        [InlineData(true, -2, FirmwareUpgradeResultType.PackageError)]
        [InlineData(true, -5, FirmwareUpgradeResultType.PackageError)]
        [InlineData(true, -7, FirmwareUpgradeResultType.OldFirmware)]
        [InlineData(true, -6, FirmwareUpgradeResultType.Error)]
        [InlineData(false, 0, FirmwareUpgradeResultType.StartError)]
        public void The_tools_exit_code_gives_the_result(bool starts, int exitCode, FirmwareUpgradeResultType expected)
        {
            var process = new TestProcess { Starts = starts, ExitCode = exitCode };
            using (var worker = new BackgroundWorkerFactory().CreateLocalizableBackgroundWorker())
            using (var model = new FirmwareUpgradeModel(worker, process))
            using (var completed = new ManualResetEventSlim())
            {
                var result = FirmwareUpgradeResultType.Unknown;
                model.FirmwareUpgradeCompleted += (s, e) =>
                {
                    result = e.ResultType;
                    completed.Set();
                };

                model.RunFirmwareUpgrade("package.tobiipkg", new Uri("tet-tcp://IS4-0001.local."), TimeSpan.FromSeconds(5));

                Assert.True(completed.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(expected, result);
                Assert.Equal("\"tet-tcp://IS4-0001.local.\" \"package.tobiipkg\"", process.StartInfo.Arguments);
                Assert.True(process.Closed);
            }
        }

        private sealed class TestProcess : IProcess
        {
            public event DataReceivedEventHandler OutputDataReceived;

            public event DataReceivedEventHandler ErrorDataReceived;

            public bool Starts { get; set; }

            public bool Closed { get; private set; }

            public int ExitCode { get; set; }

            public ProcessStartInfo StartInfo { get; set; }

            public StreamReader StandardError
            {
                get { return StreamReader.Null; }
            }

            public bool Start()
            {
                return Starts;
            }

            public void Close()
            {
                Closed = true;
            }

            public bool WaitForExit(int milliseconds)
            {
                return true;
            }

            public void BeginOutputReadLine()
            {
            }

            public void BeginErrorReadLine()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}
