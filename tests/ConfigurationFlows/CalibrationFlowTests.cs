namespace Tobii.EyeX.Configuration.Tests.ConfigurationFlows
{
    using System;
    using System.Collections.Generic;
    using Tobii.EyeX.Common.Timing;
    using Tobii.EyeX.Configuration.Calibration;
    using Tobii.EyeX.Configuration.Calibration.PopCalibration;
    using Tobii.EyeX.Configuration.Calibration.ViewModels;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.Common.Statistics;
    using Tobii.EyeX.Configuration.ConfigurationFlows;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.EyeX.Configuration.Tests.EyeTracker;
    using Tobii.EyeX.Configuration.Tests.InteractionEngine;
    using Xunit;

    /// <summary>
    /// The calibration flows built as Context builds them, over the engine stand-in. Under Mono
    /// CalibrationViewModel.Init cannot run (its navigator sets up EyesPositioningViewModel, whose
    /// Color fields need PresentationCore), so the view model is built without its eye positioning
    /// step and the flows are driven up to the calibration window. (Its StopCalibration cannot run
    /// either: it calls the eye positioning step's Stop.)
    /// </summary>
    public class CalibrationFlowTests
    {
        [Theory]
        [InlineData(FlowType.Calibrate, "eyeTracking.screenBounds", null)]
        [InlineData(FlowType.Calibrate, null, "tet-tcp://IS4-0002.local.")]
        [InlineData(FlowType.CreateNewProfile, "eyeTracking.displaySize", null)]
        [InlineData(FlowType.CreateNewProfile, null, "tet-tcp://IS4-0002.local.")]
        public void Without_an_engine_configuration_or_on_another_tracker_the_flow_ends_with_Error_and_shows_no_window(
            FlowType flowType, string missingState, string trackerArgument)
        {
            using (var engine = missingState == null ? new EngineStatesFile(EngineStatesFile.Seed) : EngineStatesFile.SeededWithout(missingState))
            {
                var invoker = new QueueingInvoker();
                var flow = CreateFlow(flowType, engine, invoker);
                var results = new List<ConfigurationResult>();
                flow.Done += (sender, e) => results.Add(e.ConfigurationResult);

                flow.Run(trackerArgument == null ? null : new EyeTrackerUrl(trackerArgument));

                Assert.Equal(ConfigurationResult.Error, Assert.Single(results));
                Assert.Empty(invoker.Queued);
            }
        }

        private static IConfigurationFlow CreateFlow(FlowType flowType, EngineStatesFile engine, IInvoker invoker)
        {
            var resolver = new FlowConfigurationResolver(new InteractionStateProvider(engine.Context));
            var storage = new CalibrationDataStorage(engine.Context);
            var recorder = new StatisticRecorder();
            var calibrationViewModel = new CalibrationViewModel(
                recorder,
                null,
                new CalibrationProcessViewModel(invoker, recorder, new CalibrationAssessor(new Timestamper()), Samples.Factory()),
                new CalibrationProcessFailedResultViewModel());

            if (flowType == FlowType.Calibrate)
            {
                return new CalibrationFlow(invoker, resolver, storage, calibrationViewModel) { CalibrationType = CalibrationType.Recalibration };
            }

            var newProfileViewModel = new NewProfileViewModel(new NewProfileViewOpenNotifier(engine.Context));
            return new CreateNewProfileFlow(resolver, invoker, storage, calibrationViewModel, newProfileViewModel);
        }

        /// <summary>
        /// Keeps what the flow hands to the user interface's thread (opening its window), unrun.
        /// </summary>
        private sealed class QueueingInvoker : IInvoker
        {
            public List<Action> Queued { get; } = new List<Action>();

            public void BeginInvoke(Action action)
            {
                Queued.Add(action);
            }

            public void Invoke(Action action)
            {
                action();
            }
        }
    }
}
