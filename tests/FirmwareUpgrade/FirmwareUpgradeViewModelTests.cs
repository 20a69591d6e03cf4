namespace Tobii.EyeX.Configuration.Tests.FirmwareUpgrade
{
    using System;
    using System.ComponentModel;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.Common.Timers;
    using Tobii.EyeX.Configuration.FirmwareUpgrade;
    using Tobii.EyeX.Configuration.FirmwareUpgrade.Localization;
    using Tobii.EyeX.Configuration.FirmwareUpgrade.ViewModels;
    using Xunit;

    /// <summary>
    ///     The firmware upgrade screen: what it tells the user for each result, and whether it then
    ///     waits for the eye tracker to restart.
    /// </summary>
    public class FirmwareUpgradeViewModelTests
    {
        [Theory]
        [InlineData(FirmwareUpgradeResultType.Success, FirmwareUpgradeResultType.Success, "FirmwareUpgrade_Body_StatusSuccess", true)]
        [InlineData(FirmwareUpgradeResultType.Error, FirmwareUpgradeResultType.Error, "FirmwareUpgrade_Body_StatusGeneralError", true)]
        [InlineData(FirmwareUpgradeResultType.PackageError, FirmwareUpgradeResultType.PackageError, "FirmwareUpgrade_Body_StatusPackageError", true)]
        [InlineData(FirmwareUpgradeResultType.ConnectionError, FirmwareUpgradeResultType.ConnectionError, "FirmwareUpgrade_Body_StatusConnectionError", false)]
        [InlineData(FirmwareUpgradeResultType.OldFirmware, FirmwareUpgradeResultType.PackageError, "FirmwareUpgrade_Body_StatusPackageError", false)]
        [InlineData(FirmwareUpgradeResultType.StartError, FirmwareUpgradeResultType.Error, "FirmwareUpgrade_Body_StatusStartError", false)]
        public void The_result_is_shown_and_a_restarting_tracker_is_waited_for(FirmwareUpgradeResultType toolResult, FirmwareUpgradeResultType shown, string message, bool waitsForRestart)
        {
            var upgrade = new TestFirmwareUpgrade();
            var timer = new ManualTimer();
            using (var viewModel = new FirmwareUpgradeViewModel(upgrade, new Uri("tet-tcp://IS4-0001.local."), "package.tobiipkg", Machine(timer)))
            {
                viewModel.Upgrade();
                upgrade.Complete(toolResult);

                Assert.Equal(shown, viewModel.UpgradeResult.ResultType);
                Assert.Equal(Resources.ResourceManager.GetString(message), viewModel.UpgradeResult.Message);
                Assert.False(string.IsNullOrEmpty(viewModel.UpgradeResult.Message));
                Assert.Equal(waitsForRestart, viewModel.IsRebootActive);
                Assert.Equal(waitsForRestart, timer.IsEnabled);
                Assert.Equal(waitsForRestart, viewModel.IsFirmwareUpgradeActive);
            }
        }

        [Theory]
        [InlineData(FirmwareUpgradeResultType.Success, "FirmwareUpgrade_Body_StatusTimeoutError")]
        [InlineData(FirmwareUpgradeResultType.Error, "FirmwareUpgrade_Body_StatusGeneralError")]
        public void A_tracker_that_does_not_restart_in_time_turns_only_a_success_into_an_error(FirmwareUpgradeResultType toolResult, string message)
        {
            var upgrade = new TestFirmwareUpgrade();
            var timer = new ManualTimer();
            using (var viewModel = new FirmwareUpgradeViewModel(upgrade, new Uri("tet-tcp://IS4-0001.local."), "package.tobiipkg", Machine(timer)))
            {
                viewModel.Upgrade();
                upgrade.Complete(toolResult);
                timer.RaiseTick();

                Assert.Equal(FirmwareUpgradeResultType.Error, viewModel.UpgradeResult.ResultType);
                Assert.Equal(Resources.ResourceManager.GetString(message), viewModel.UpgradeResult.Message);
                Assert.False(viewModel.IsRebootActive);
                Assert.False(viewModel.IsFirmwareUpgradeActive);
            }
        }

        private static Machine Machine(ITimer timer)
        {
            return new Machine
            {
                TimerFactory = new TestTimerFactory(timer),
                BackgroundWorkerFactory = new IdleWorkerFactory(),
                ConnectedEyeTrackerFactory = new NoEyeTrackerFactory()
            };
        }

        private sealed class TestFirmwareUpgrade : IFirmwareUpgrade
        {
            public event EventHandler FirmwareUpgradeStarted;

            public event EventHandler<FirmwareUpgradeEventArgs> FirmwareUpgradeCompleted;

            public void RunFirmwareUpgrade(string packageFile, Uri eyeTrackerUri, TimeSpan timeout)
            {
            }

            public void Complete(FirmwareUpgradeResultType resultType)
            {
                FirmwareUpgradeCompleted?.Invoke(this, new FirmwareUpgradeEventArgs(resultType));
            }
        }

        /// <summary>The wait for the restarted tracker never ends by itself here.</summary>
        private sealed class IdleWorkerFactory : IBackgroundWorkerFactory
        {
            public IBackgroundWorker CreateLocalizableBackgroundWorker()
            {
                return new IdleWorker();
            }
        }

        private sealed class IdleWorker : IBackgroundWorker
        {
            public event DoWorkEventHandler DoWork;

            public event RunWorkerCompletedEventHandler RunWorkerCompleted;

            public bool WorkerSupportsCancellation { get; set; }

            public bool IsBusy { get; private set; }

            public bool CancellationPending { get; private set; }

            public void RunWorkerAsync()
            {
                IsBusy = true;
            }

            public void CancelAsync()
            {
                CancellationPending = true;
            }

            public void Dispose()
            {
            }
        }

        private sealed class NoEyeTrackerFactory : IConnectedEyeTrackerFactory
        {
            public IConnectedEyeTracker CreateConnectedEyeTracker(EyeTrackerUrl url)
            {
                throw new TobiiApiException(Tobii.StreamEngine.tobii_error_t.TOBII_ERROR_CONNECTION_FAILED, "connect");
            }
        }
    }
}
