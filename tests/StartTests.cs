/*
 * Covers the program's start. ApplicationConfiguration.CreateFromArgs turns the command line into
 * a flow type and optional values, or throws ArgumentException. MainModel.Run connects to the
 * engine, asks the factory for the named flow, runs it, raises Close, and leaves the flow's result
 * in Environment.ExitCode. The small Flow and FlowFactory classes below finish a run as soon as it
 * starts.
 */
namespace Tobii.EyeX.Configuration.Tests
{
    using System;
    using System.IO;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.ConfigurationFlows;
    using Tobii.EyeX.Configuration.Tests.InteractionEngine;
    using Tobii.Interaction;
    using Xunit;

    public class StartTests
    {
        [Fact]
        public void The_command_line_names_the_flow_in_any_case_and_the_optional_values_default()
        {
            // Lower-case "hardwaretest" still gives FlowType.HardwareTest, so flow names match
            // without regard to case.
            var plain = ApplicationConfiguration.CreateFromArgs(new[] { "hardwaretest" });
            var full = ApplicationConfiguration.CreateFromArgs(new[]
            {
                "HardwareTestWithMonitorVerification", "--eyetracker", "tet-usb://1", "--samples", "30", "--sampletime", "2", "--timeout", "5"
            });

            Assert.Equal(FlowType.HardwareTest, plain.FlowType);
            Assert.Null(plain.EyeTrackerUrl);
            // With no options, the URL stays null and the three hardware-test numbers are 0.
            Assert.Equal(new[] { 0, 0, 0 }, new[] { plain.HardwareTestRequiredSamples, plain.HardwareTestSampleTimeSeconds, plain.HardwareTestTimeoutSeconds });
            Assert.Equal(FlowType.HardwareTestWithMonitorVerification, full.FlowType);
            Assert.True(full.EyeTrackerUrl == new EyeTrackerUrl("tet-usb://1"));
            Assert.Equal(new[] { 30, 2, 5 }, new[] { full.HardwareTestRequiredSamples, full.HardwareTestSampleTimeSeconds, full.HardwareTestTimeoutSeconds });
        }

        [Theory]
        [InlineData("")]
        [InlineData("Calibration")]
        [InlineData("1")]
        [InlineData("Calibrate,SetupDisplay")]
        [InlineData("Calibrate --samples")]
        [InlineData("Calibrate --samples many")]
        [InlineData("Calibrate --profile Alice")]
        [InlineData("Calibrate --eyetracker IS4-0001.local.")]
        public void A_command_line_that_cannot_be_parsed_is_refused(string commandLine)
        {
            // Splitting on spaces with empty entries removed turns "" into no arguments at all,
            // and that is refused too.
            var args = commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // The rows, in order: no flow name, "Calibration" (not a flow name), a bare number,
            // two names joined by a comma, --samples with no value, --samples with a non-number,
            // an option the parser does not know, and an eye tracker value without a URL scheme.
            Assert.Throws<ArgumentException>(() => ApplicationConfiguration.CreateFromArgs(args));
        }

        [Fact]
        public void An_engine_that_cannot_be_reached_ends_the_program_with_its_exit_code()
        {
            // A new Guid file name in the temp folder gives a path with no states file, so the
            // engine cannot be reached.
            var host = new Host(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt"));
            var model = new MainModel(host.Context, new FlowFactory(null));
            var closed = false;
            model.Close += (sender, e) => closed = true;

            var exitCode = RunAndKeepExitCode(model, "Calibrate");

            Assert.True(closed);
            // The exit code is the ConfigurationResult value cast to int.
            Assert.Equal((int)ConfigurationResult.FailedConnectingToInteractionEngine, exitCode);
        }

        [Fact]
        public void The_flow_named_on_the_command_line_runs_and_its_result_is_the_exit_code()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            {
                var flow = new Flow(ConfigurationResult.NotSaved);
                var factory = new FlowFactory(flow);
                var model = new MainModel(engine.Context, factory);
                var closed = false;
                model.Close += (sender, e) => closed = true;

                // "GuestCalibration" reaches the factory as CalibrationType.GuestCalibration, and
                // the --eyetracker value is passed on to the flow's Run.
                var exitCode = RunAndKeepExitCode(model, "GuestCalibration", "--eyetracker", "tet-tcp://2");

                Assert.Equal(CalibrationType.GuestCalibration, factory.CalibrationType);
                Assert.True(flow.EyeTrackerUrl == new EyeTrackerUrl("tet-tcp://2"));
                Assert.True(closed);
                // The flow reports NotSaved at once, so that result becomes the exit code.
                Assert.Equal((int)ConfigurationResult.NotSaved, exitCode);
            }
        }

        private static int RunAndKeepExitCode(MainModel model, params string[] args)
        {
            try
            {
                model.Run(ApplicationConfiguration.CreateFromArgs(args));
                // Read inside try, before finally resets it, so the value returned is the one Run
                // set.
                return Environment.ExitCode;
            }
            finally
            {
                // Environment.ExitCode belongs to the whole process. Resetting it keeps one test's
                // code from leaking into the next test or into the test process's own exit code.
                Environment.ExitCode = 0;
            }
        }

        private sealed class Flow : IConfigurationFlow
        {
            private readonly ConfigurationResult _result;

            public Flow(ConfigurationResult result)
            {
                _result = result;
            }

            public event EventHandler<ConfigurationResultEventArgs> Done;

            public FlowType Type => FlowType.Calibrate;

            public EyeTrackerUrl EyeTrackerUrl { get; private set; }

            public void Run(EyeTrackerUrl eyeTrackerUri)
            {
                EyeTrackerUrl = eyeTrackerUri;
                // Done is raised inside Run on the same thread, so the model has the result before
                // Run returns.
                Done?.Invoke(this, new ConfigurationResultEventArgs(_result));
            }

            public void Dispose()
            {
            }
        }

        private sealed class FlowFactory : IConfigurationFlowFactory
        {
            private readonly IConfigurationFlow _flow;

            public FlowFactory(IConfigurationFlow flow)
            {
                _flow = flow;
            }

            /// <summary>
            /// Null until CreateCalibrationFlow is called, which lets a test see which calibration
            /// type the command line chose.
            /// </summary>
            public CalibrationType? CalibrationType { get; private set; }

            /// <summary>
            /// Every create method hands back the same flow, whatever was asked for.
            /// </summary>
            public IConfigurationFlow CreateSetupDisplayConfigurationFlow(bool isWithinResolveFlow = false) => _flow;

            public IConfigurationFlow CreateCalibrationFlow(CalibrationType calibrationType)
            {
                CalibrationType = calibrationType;
                return _flow;
            }

            public IConfigurationFlow CreateNewProfileFlow() => _flow;

            public IConfigurationFlow CreateResolveConfigurationFlow() => _flow;

            public IConfigurationFlow CreateEyePositionFlow() => _flow;

            public IConfigurationFlow CreateHardwareTestFlow(int requiredSamples, int sampleTimeSeconds, int timeoutSeconds, bool performMonitorValidation) => _flow;
        }
    }
}
