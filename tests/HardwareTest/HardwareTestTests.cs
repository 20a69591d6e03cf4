namespace Tobii.EyeX.Configuration.Tests.HardwareTest
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.Common.Timers;
    using Tobii.EyeX.Configuration.ConfigurationFlows;
    using Tobii.EyeX.Configuration.HardwareTest;
    using Tobii.EyeX.Configuration.TetConfig;
    using Tobii.EyeX.Configuration.Tests.EyeTracker;
    using Tobii.EyeX.Configuration.Tests.InteractionEngine;
    using Tobii.StreamEngine;
    using Xunit;

    /// <summary>
    /// The flows HardwareTest and HardwareTestWithMonitorVerification. HardwareTestFlow cannot be built under Mono:
    /// its constructor takes and configures the EyesPositioningViewModel, whose Color/SolidColorBrush fields need
    /// PresentationCore. So these tests drive the classes on either side of it, as Context registers them: the
    /// command line and MainModel before it, and the tracker, GazeDataValidator (with the program's timers),
    /// TestResultManager and the monitor validator after it.
    /// </summary>
    public class HardwareTestTests
    {
        private const int RequiredSamples = 5;
        private const int SampleTimeSeconds = 2;
        private const int TimeoutSeconds = 3;

        [Theory]
        [InlineData(10, "PASS")]
        [InlineData(2, "FAIL")]
        public void The_trackers_gaze_decides_pass_or_fail_and_one_line_with_its_serial_and_firmware_is_appended(int samplesFed, string expected)
        {
            var url = Samples.NewUrl();
            var device = SimulatedEyeTracker.At(url);
            device.Settings.SerialNumber = "HWT-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            device.Settings.FirmwareVersion = "3.1.4-test";
            var factory = Samples.Factory();

            var passed = CountGaze(factory, device, samplesFed);
            var line = WriteResultAndReadIt(factory, passed, new EyeTrackerUrl(url));

            Assert.Equal(expected == "PASS", passed);
            Assert.StartsWith(expected + ", ", line);
            Assert.Contains("Required Samples=5samples, Sample Time=2s, Timeout=3s", line);
            Assert.Contains("Serial number=" + device.Settings.SerialNumber + ", Firmware version=3.1.4-test", line);
        }

        [Fact]
        public void The_test_passes_on_the_gaze_the_tracker_sends_by_itself()
        {
            var device = SimulatedEyeTracker.At(Samples.NewUrl());

            Assert.True(CountGaze(Samples.Factory(), device, null));
        }

        [Theory]
        [InlineData("HardwareTest --samples 30 --sampletime 2 --timeout 5", 30, 2, 5, false)]
        [InlineData("HardwareTestWithMonitorVerification", 0, 0, 0, true)]
        public void The_command_line_numbers_and_the_monitor_check_reach_the_hardware_test_flow(
            string commandLine, int samples, int sampleTime, int timeout, bool monitorCheck)
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            {
                var factory = new RecordingFlowFactory();
                var model = new MainModel(engine.Context, factory);

                try
                {
                    model.Run(ApplicationConfiguration.CreateFromArgs(commandLine.Split(' ')));
                }
                finally
                {
                    Environment.ExitCode = 0;
                }

                // Zero keeps the flow's defaults (60 samples within 3 s, 7 s timeout): ConfigurationFlowFactory
                // replaces only positive numbers.
                Assert.Equal(new object[] { samples, sampleTime, timeout, monitorCheck }, factory.HardwareTestArguments);
            }
        }

        /// <summary>
        /// The check runs before any gaze is counted: HardwareTestFlow fails the test with the validator's text when
        /// it answers false. It fails only when the maker's monitor with an integrated tracker is connected and the
        /// tracker in use is not the one built into a monitor.
        /// </summary>
        [Theory]
        [InlineData(true, null, false)]
        [InlineData(true, "MONITOR\\HWK0001\\1", true)]
        [InlineData(false, null, true)]
        public void The_monitor_check_fails_when_the_integrated_monitor_is_connected_but_the_tracker_is_not_in_it(
            bool integratedMonitor, string trackerMonitorId, bool expectedValid)
        {
            var url = Samples.NewUrl();
            SimulatedEyeTracker.At(url).Settings.MonitorInstanceId = trackerMonitorId;
            var validator = new HawkMonitorValidator(new MonitorHardwareInfo(new NativeMethods()));
            var settingsFile = Path.GetTempFileName();
            File.WriteAllLines(settingsFile, new[] { "integrated_monitor = " + (integratedMonitor ? "true" : "false") });

            bool valid;
            Environment.SetEnvironmentVariable(EyeTrackerSettings.FileVariable, settingsFile);
            try
            {
                valid = validator.Validate(new EyeTrackerUrl(url));
            }
            finally
            {
                Environment.SetEnvironmentVariable(EyeTrackerSettings.FileVariable, null);
                File.Delete(settingsFile);
            }

            Assert.Equal(expectedValid, valid);
        }

        /// <summary>
        /// Runs GazeDataValidator with the program's timers on a dispatcher thread (the program's UI thread) and
        /// feeds it the tracker's samples there, as EyesPositioningViewModel passes them on through its GazeData
        /// event; the result is the flow's Pass or Fail. With no number of samples to feed, the tracker sends its own.
        /// </summary>
        private static bool CountGaze(IConnectedEyeTrackerFactory factory, SimulatedEyeTracker device, int? samplesFed)
        {
            ValidationResultEventArgs result = null;
            Dispatcher uiDispatcher = null;
            GazeDataValidator validator = null;
            var validating = new ManualResetEventSlim();
            var uiThread = new Thread(() =>
            {
                uiDispatcher = Dispatcher.CurrentDispatcher;
                validator = new GazeDataValidator(new TimerFactory());
                validator.ValidationDone += (sender, e) =>
                {
                    result = e;
                    uiDispatcher.InvokeShutdown();
                };
                validator.StartValidation(RequiredSamples, SampleTimeSeconds, TimeoutSeconds);
                validating.Set();
                Dispatcher.Run();
            });
            uiThread.Start();
            Assert.True(validating.Wait(5000));

            if (samplesFed.HasValue)
            {
                device.Settings.GazeFrequencyHz = 0;
            }

            using (var tracker = factory.CreateConnectedEyeTracker(new EyeTrackerUrl(device.Url)))
            {
                // Mono's Dispatcher implements BeginInvoke only in its overloads that take a priority.
                tracker.GazeData += (sender, sample) => uiDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => validator.HandleGazeData(sample)));
                tracker.StartTracking();
                for (var i = 0; i < samplesFed; i++)
                {
                    device.Feed(Samples.BothEyes(0.5f, 0.5f, 650));
                }

                Assert.True(uiThread.Join(TimeSpan.FromSeconds(TimeoutSeconds + 5)));
                tracker.StopTracking();
            }

            validator.Dispose();
            Assert.NotNull(result);
            return result.Passed;
        }

        /// <summary>
        /// Writes the result as HardwareTestFlow does and returns the one line the result file gained. The file lies
        /// in the program's "Tobii" folder in the local application data folder, which Mono takes from
        /// XDG_DATA_HOME: a fresh temporary name here. The program expects the folder to exist; it joins it with a
        /// backslash, which on this machine is part of the folder's name.
        /// </summary>
        private static string WriteResultAndReadIt(IConnectedEyeTrackerFactory factory, bool passed, EyeTrackerUrl url)
        {
            var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            var programFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Tobii";
            try
            {
                Directory.CreateDirectory(programFolder);

                TestResultManager.WriteTestResult(factory, passed, url, SampleTimeSeconds, RequiredSamples, TimeoutSeconds).Wait();

                return File.ReadAllLines(Path.Combine(programFolder, "hardwareTestResult.txt")).Single();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                Directory.Delete(programFolder, true);
            }
        }

        /// <summary>
        /// Records what MainModel asks of the flow factory; the flow it hands out ends at once.
        /// </summary>
        private sealed class RecordingFlowFactory : IConfigurationFlowFactory
        {
            public object[] HardwareTestArguments { get; private set; }

            public IConfigurationFlow CreateHardwareTestFlow(int requiredSamples, int sampleTimeSeconds, int timeoutSeconds, bool performMonitorValidation)
            {
                HardwareTestArguments = new object[] { requiredSamples, sampleTimeSeconds, timeoutSeconds, performMonitorValidation };
                return new EndedFlow();
            }

            public IConfigurationFlow CreateSetupDisplayConfigurationFlow(bool isWithinResolveFlow = false) => throw new NotSupportedException();

            public IConfigurationFlow CreateCalibrationFlow(CalibrationType calibrationType) => throw new NotSupportedException();

            public IConfigurationFlow CreateNewProfileFlow() => throw new NotSupportedException();

            public IConfigurationFlow CreateResolveConfigurationFlow() => throw new NotSupportedException();

            public IConfigurationFlow CreateEyePositionFlow() => throw new NotSupportedException();
        }

        private sealed class EndedFlow : IConfigurationFlow
        {
            public event EventHandler<ConfigurationResultEventArgs> Done;

            public FlowType Type => FlowType.HardwareTest;

            public void Run(EyeTrackerUrl eyeTrackerUri)
            {
                Done?.Invoke(this, new ConfigurationResultEventArgs(ConfigurationResult.Pass));
            }

            public void Dispose()
            {
            }
        }
    }
}
