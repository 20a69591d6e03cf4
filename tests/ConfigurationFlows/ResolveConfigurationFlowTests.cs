/*
 * Runs the resolve flow over engine states written from the seed lines, with the configuration
 * status and current profile chosen per case. It records which child flows the flow asks the
 * factory for and which result it reports. Control goes from Run to the status read through the
 * state provider, then to one child flow. That child's Done event either ends the flow or, after a
 * display setup, leads to revalidation and a second status check. Every case expects exactly one
 * reported result.
 */
namespace Tobii.EyeX.Configuration.Tests.ConfigurationFlows
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.ConfigurationFlows;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.EyeX.Configuration.Tests.InteractionEngine;
    using Tobii.Interaction.Framework;
    using Xunit;

    /// <summary>
    /// The resolve flow over the engine stand-in, with the resolver, state provider and revalidation
    /// notifier that Context joins to it. Its child flows (display setup, new profile, calibration)
    /// open windows and cannot run under Mono, so the flow factory, the seam the program itself uses,
    /// hands out test child flows that report a chosen result.
    /// </summary>
    public class ResolveConfigurationFlowTests
    {
        /// <summary>
        /// Engine state key for the primary monitor mapping of the seeded tracker. The
        /// display-setup case removes it and lets the setup child write it back.
        /// </summary>
        private const string MappingState = "{" + EngineStatesFile.TrackerUrl + "}.component.tracker.trackingSpaces.mappings.primary";
        /// <summary>
        /// The seeded tracker's URL, passed as the tracker argument and expected on every child
        /// flow.
        /// </summary>
        private static readonly EyeTrackerUrl Url = new EyeTrackerUrl(EngineStatesFile.TrackerUrl);

        /// <summary>
        /// Rows give the status, whether a current profile is seeded, the expected child and the
        /// result. A stable status creates no child and reports NothingToDo. Not calibrated means
        /// recalibrating the current profile, or making a new one when there is none. An invalid
        /// monitor setup means display setup.
        /// </summary>
        [Theory]
        [InlineData(EyeTrackingConfigurationStatus.Stable, true, null, ConfigurationResult.NothingToDo)]
        [InlineData(EyeTrackingConfigurationStatus.NotCalibrated, true, "Calibration Recalibration", ConfigurationResult.Aborted)]
        [InlineData(EyeTrackingConfigurationStatus.NotCalibrated, false, "NewProfile", ConfigurationResult.Aborted)]
        [InlineData(EyeTrackingConfigurationStatus.InvalidMonitorConfiguration, true, "SetupDisplay", ConfigurationResult.Aborted)]
        public void Each_status_runs_its_child_flow_on_the_engines_tracker_and_ends_with_the_childs_result(
            EyeTrackingConfigurationStatus status, bool withCurrentProfile, string expectedChild, ConfigurationResult expected)
        {
            using (var engine = Engine(status, withCurrentProfile))
            {
                // Every child reports Aborted, so a result of Aborted shows it came from the child
                // rather than from the flow itself.
                var factory = new ChildFlowFactory(ConfigurationResult.Aborted);

                var results = Run(engine, factory, Url);

                Assert.Equal(expected, Assert.Single(results));
                // Children are compared by name in creation order, so an extra or different child
                // fails here.
                Assert.Equal(expectedChild == null ? new string[0] : new[] { expectedChild }, factory.Created.Select(c => c.Name));
                Assert.All(factory.Created, c => Assert.True(c.EyeTrackerUrl == Url));
            }
        }

        /// <summary>
        /// With the mapping written, the revalidated status chooses recalibration, a new profile,
        /// or nothing when a profile is already calibrated on the tracker. Without the mapping, the
        /// setup's own Success is reported and no second child runs.
        /// </summary>
        [Theory]
        [InlineData(true, true, false, "Calibration Recalibration", ConfigurationResult.NotSaved)]
        [InlineData(true, false, false, "NewProfile", ConfigurationResult.NotSaved)]
        [InlineData(true, true, true, null, ConfigurationResult.NothingToDo)]
        [InlineData(false, true, false, null, ConfigurationResult.Success)]
        public void After_a_successful_display_setup_the_revalidated_status_decides_what_follows(
            bool setupStoresMapping, bool withCurrentProfile, bool calibratedOnTracker, string expectedNext, ConfigurationResult expected)
        {
            // Starts from an invalid monitor configuration with no mapping line. It optionally
            // adds a line saying that a profile's calibration belongs to the seeded tracker.
            var lines = Lines(EyeTrackingConfigurationStatus.InvalidMonitorConfiguration, withCurrentProfile)
                .Where(l => !l.StartsWith(MappingState, StringComparison.Ordinal))
                .Concat(calibratedOnTracker ? new[] { "{Alice}.profile.calibration.url = " + EngineStatesFile.TrackerUrl } : new string[0]);
            using (var engine = new EngineStatesFile(lines))
            {
                // The setup child succeeds and may write the mapping before it reports, waiting on
                // the write so the state is set when Done is raised. Any later child reports
                // NotSaved, so its result is recognisable.
                var factory = new ChildFlowFactory(ConfigurationResult.NotSaved)
                {
                    SetupResult = ConfigurationResult.Success,
                    SetupWrites = setupStoresMapping ? (Action)(() => engine.Context.SetState(MappingState, "MONITOR\\DEL40B7\\1").Wait()) : null
                };

                var results = Run(engine, factory, null);

                Assert.Equal(expected, Assert.Single(results));
                // After the successful setup, the flow writes the revalidate signal into the
                // engine's states whatever follows.
                Assert.Contains("signal.configflow.revalidate = true", engine.Text);
                var expectedChildren = expectedNext == null ? new[] { "SetupDisplay" } : new[] { "SetupDisplay", expectedNext };
                Assert.Equal(expectedChildren, factory.Created.Select(c => c.Name));
                // Only checked when a second child follows, with up to 5000 ms allowed.
                if (expectedNext != null)
                {
                    // The finished display setup is disposed a moment later, on the invoker.
                    Assert.True(factory.Created[0].Disposed.Wait(5000));
                }
            }
        }

        /// <summary>
        /// Rows give the status (null for a missing status line) and the tracker argument (null for
        /// none). A missing status, UnspecifiedError, or a tracker other than the seeded one all
        /// end the flow at once.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData(EyeTrackingConfigurationStatus.UnspecifiedError, null)]
        [InlineData(EyeTrackingConfigurationStatus.NotCalibrated, "tet-tcp://IS4-0002.local.")]
        public void A_missing_or_unspecified_status_or_another_tracker_ends_with_UnspecifiedError_and_runs_no_child(
            EyeTrackingConfigurationStatus? status, string trackerArgument)
        {
            using (var engine = status == null
                ? EngineStatesFile.SeededWithout("eyeTracking.configurationStatus")
                : Engine(status.Value, true))
            {
                // Children would report Success, so the UnspecifiedError result cannot come from
                // one.
                var factory = new ChildFlowFactory(ConfigurationResult.Success);

                var results = Run(engine, factory, trackerArgument == null ? null : new EyeTrackerUrl(trackerArgument));

                Assert.Equal(ConfigurationResult.UnspecifiedError, Assert.Single(results));
                Assert.Empty(factory.Created);
            }
        }

        /// <summary>
        /// Seed lines with the status line replaced by the given status, using its enum name as the
        /// value. The current-profile lines are dropped when no current profile is wanted, and
        /// prefixes are compared ordinally.
        /// </summary>
        private static IEnumerable<string> Lines(EyeTrackingConfigurationStatus status, bool withCurrentProfile)
        {
            return EngineStatesFile.Seed
                .Where(l => !l.StartsWith("eyeTracking.configurationStatus", StringComparison.Ordinal))
                .Where(l => withCurrentProfile || !l.StartsWith("eyeTracking.currentprofile", StringComparison.Ordinal))
                .Concat(new[] { "eyeTracking.configurationStatus = " + status });
        }

        private static EngineStatesFile Engine(EyeTrackingConfigurationStatus status, bool withCurrentProfile)
        {
            return new EngineStatesFile(Lines(status, withCurrentProfile));
        }

        /// <summary>Runs the flow as Context joins it and returns the results it reported.</summary>
        private static List<ConfigurationResult> Run(EngineStatesFile engine, IConfigurationFlowFactory factory, EyeTrackerUrl trackerArgument)
        {
            var stateProvider = new InteractionStateProvider(engine.Context);
            var results = new List<ConfigurationResult>();
            // The flow is disposed right after Run, so only results reported during Run are
            // returned. The children here report inside their own Run.
            using (var flow = new ResolveConfigurationFlow(
                factory,
                new SynchronousInvoker(),
                new FlowConfigurationResolver(stateProvider),
                stateProvider,
                new ValidateConfigurationNotifier(engine.Context)))
            {
                flow.Done += (sender, e) => results.Add(e.ConfigurationResult);
                flow.Run(trackerArgument);
            }

            return results;
        }

        /// <summary>A child flow that reports its result as soon as it runs.</summary>
        private sealed class ChildFlow : IConfigurationFlow
        {
            private readonly ConfigurationResult _result;
            private readonly Action _beforeDone;

            public ChildFlow(string name, FlowType type, ConfigurationResult result, Action beforeDone)
            {
                Name = name;
                Type = type;
                _result = result;
                _beforeDone = beforeDone;
            }

            public event EventHandler<ConfigurationResultEventArgs> Done;

            public string Name { get; }

            public FlowType Type { get; }

            public EyeTrackerUrl EyeTrackerUrl { get; private set; }

            public ManualResetEventSlim Disposed { get; } = new ManualResetEventSlim();

            /// <summary>
            /// Records the URL for the tracker assertions, runs the optional action, then raises
            /// Done. Anything the action writes is therefore in place before the parent reacts to
            /// the result.
            /// </summary>
            public void Run(EyeTrackerUrl eyeTrackerUri)
            {
                EyeTrackerUrl = eyeTrackerUri;
                _beforeDone?.Invoke();
                Done?.Invoke(this, new ConfigurationResultEventArgs(_result));
            }

            /// <summary>
            /// Only sets Disposed, which lets a test wait for the parent to dispose this child.
            /// </summary>
            public void Dispose()
            {
                Disposed.Set();
            }
        }

        private sealed class ChildFlowFactory : IConfigurationFlowFactory
        {
            private readonly ConfigurationResult _result;

            /// <summary>
            /// SetupResult starts as the common result and may be overridden for the display-setup
            /// child alone.
            /// </summary>
            public ChildFlowFactory(ConfigurationResult result)
            {
                _result = result;
                SetupResult = result;
            }

            public ConfigurationResult SetupResult { get; set; }

            /// <summary>
            /// Optional action that the display-setup child runs before reporting; null when the
            /// case writes nothing.
            /// </summary>
            public Action SetupWrites { get; set; }

            /// <summary>
            /// Every child made, in creation order.
            /// </summary>
            public List<ChildFlow> Created { get; } = new List<ChildFlow>();

            /// <summary>
            /// isWithinResolveFlow is ignored, and every call makes a new child.
            /// </summary>
            public IConfigurationFlow CreateSetupDisplayConfigurationFlow(bool isWithinResolveFlow = false)
            {
                return Add(new ChildFlow("SetupDisplay", FlowType.SetupDisplay, SetupResult, SetupWrites));
            }

            public IConfigurationFlow CreateCalibrationFlow(CalibrationType calibrationType)
            {
                return Add(new ChildFlow("Calibration " + calibrationType, FlowType.Calibrate, _result, null));
            }

            public IConfigurationFlow CreateNewProfileFlow()
            {
                return Add(new ChildFlow("NewProfile", FlowType.CreateNewProfile, _result, null));
            }

            /// <summary>
            /// Flows the resolve flow should not ask for throw, so an unexpected request fails the
            /// case.
            /// </summary>
            public IConfigurationFlow CreateResolveConfigurationFlow() => throw new NotSupportedException();

            public IConfigurationFlow CreateEyePositionFlow() => throw new NotSupportedException();

            public IConfigurationFlow CreateHardwareTestFlow(int requiredSamples, int sampleTimeSeconds, int timeoutSeconds, bool performMonitorValidation) => throw new NotSupportedException();

            private ChildFlow Add(ChildFlow flow)
            {
                Created.Add(flow);
                return flow;
            }
        }
    }
}
