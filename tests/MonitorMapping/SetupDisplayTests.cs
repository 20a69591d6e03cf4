namespace Tobii.EyeX.Configuration.Tests.MonitorMapping
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.Common.Statistics;
    using Tobii.EyeX.Configuration.ConfigurationFlows;
    using Tobii.EyeX.Configuration.DisplayHandling;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.EyeX.Configuration.MonitorMapping;
    using Tobii.EyeX.Configuration.MonitorMapping.ViewModels;
    using Tobii.EyeX.Configuration.Tests.DisplayHandling;
    using Tobii.EyeX.Configuration.Tests.InteractionEngine;
    using Xunit;

    /// <summary>
    /// The SetupDisplay flow, through the classes Context joins for it: the flow, the mapping model,
    /// its view model and the line view model, the virtual screen over a test description of the
    /// monitors, the display setup storage over the engine stand-in.
    /// Under Mono the tracker's specifications (WPF Vector3D), the model's StartMapping (it names
    /// the setup window) and the aspect warning (WPF message box types) cannot run, so the tracker
    /// data loader is a test one that never delivers data, and the test plays what StartMapping
    /// and the window do: it hands the view model its monitor and tracker and starts it.
    /// </summary>
    public class SetupDisplayTests
    {
        private const string MonitorId = "MONITOR\\DEL40B7\\1";

        [Theory]
        [InlineData("engine not connected", null)]
        [InlineData("another tracker asked for", "tet-tcp://another-tracker.local.")]
        public void Without_the_engine_configuration_the_flow_ends_InteractionEngineFailed_before_any_window(string reason, string trackerUrlArgument)
        {
            using (var setup = new DisplaySetup())
            {
                if (reason == "engine not connected")
                {
                    setup.Engine.Host.DisableConnection();
                }

                // Run returning at all shows that no window was asked for: under Mono that would throw.
                setup.Flow.Run(trackerUrlArgument == null ? null : new EyeTrackerUrl(trackerUrlArgument));

                Assert.Equal(new ConfigurationResult?[] { ConfigurationResult.InteractionEngineFailed }, setup.Results.ToArray());
                Assert.Equal(0, setup.Loader.Calls);
            }
        }

        [Fact]
        public void Tracker_data_that_cannot_be_loaded_shows_the_error_and_retry_loads_it_again()
        {
            using (var setup = new DisplaySetup())
            {
                var view = setup.ShowSetupWindow();
                Assert.True(view.ShowWaiting);

                setup.Loader.Finish(null);
                WaitUntil(() => view.ShowError);
                Assert.False(view.ShowWaiting);

                view.Retry();
                Assert.True(view.ShowWaiting);
                Assert.Equal(2, setup.Loader.Calls);

                setup.Loader.Finish(null);
                WaitUntil(() => view.ShowError);
                Assert.Empty(setup.Results);
            }
        }

        [Fact]
        public void The_user_cancelling_stops_the_setup_and_ends_the_flow_Aborted()
        {
            using (var setup = new DisplaySetup())
            {
                var view = setup.ShowSetupWindow();
                setup.Loader.Finish(null);
                WaitUntil(() => view.ShowError);

                // Cancel, Escape, closing the window and a session lock all stop the mapping.
                setup.Model.StopMapping();

                Assert.Equal(new ConfigurationResult?[] { ConfigurationResult.Aborted }, setup.Results.ToArray());
                Assert.False(view.ShowError);
            }
        }

        /// <summary>
        /// A new Start and Dispose cancel the load still pending, and its late end neither drives the view model
        /// nor reads the source Dispose cleared.
        /// </summary>
        [Fact]
        public void A_new_start_or_dispose_cancels_the_pending_load_and_its_late_end_does_nothing()
        {
            using (var setup = new DisplaySetup())
            {
                var view = setup.ShowSetupWindow();
                view.Start();
                Assert.True(setup.Loader.Tokens[0].IsCancellationRequested);

                view.Dispose();
                Assert.True(setup.Loader.Tokens[1].IsCancellationRequested);
                setup.Loader.Finish(null);
                setup.Loader.Finish(null);
            }
        }

        /// <summary>The other version's setup view model, on the input of the test above with a Stop before the Start.</summary>
        [Fact]
        public void The_other_versions_setup_cancels_the_pending_load_and_its_late_end_does_nothing()
        {
            var loader = new StandardMappingLoader();
            var view = new Configuration.StandardMapping.ViewModels.MonitorMappingViewModel(null, loader, loader, null, new Configuration.StandardMapping.ViewModels.ScreenPlaneSetupViewModel())
            {
                PhysicalMonitorInstanceId = new Config.PhysicalMonitorInstanceId(MonitorId),
                EyeTrackerUri = new Uri(EngineStatesFile.TrackerUrl)
            };
            view.Start();
            view.Stop();
            view.Start();
            view.Dispose();

            Assert.True(loader.Tokens.TrueForAll(token => token.IsCancellationRequested));
            loader.Finish();
            loader.Finish();
        }

        /// <summary>
        /// No tracker yet counts as a failed attempt: the cancellation seen after it ends the load, in both versions.
        /// The factory cancels; the live loader runs up to its load of the data, which Mono cannot reach.
        /// </summary>
        [Theory]
        [InlineData("live")]
        [InlineData("other version")]
        public void The_tracker_data_load_stops_when_cancelled_while_no_tracker_is_there(string version)
        {
            using (var cancel = new CancellationTokenSource())
            {
                var factory = new TrackerFactory(call =>
                {
                    cancel.Cancel();
                    return null;
                });

                var load = version == "live"
                    ? (Task)new EyeTrackerDataLoader(factory, null).LoadEyeTrackerData(new EyeTrackerUrl(EngineStatesFile.TrackerUrl), cancel.Token)
                    : new Configuration.StandardMapping.EyeTrackerDataLoader(factory, null, new Client.Host().Context).LoadEyeTrackerData(new Uri(EngineStatesFile.TrackerUrl), cancel.Token);

                Assert.True(load.Wait(5000));
                Assert.Equal(1, factory.Calls);
            }
        }

        [Fact]
        public void The_other_versions_display_area_write_succeeds_on_a_later_attempt()
        {
            var url = EyeTracker.Samples.NewUrl();
            var factory = new TrackerFactory(call => call == 1 ? null : EyeTracker.Samples.Factory().CreateConnectedEyeTracker(new EyeTrackerUrl(url)));

            Assert.True(new Configuration.StandardMapping.SetDisplayAreaWorker(factory).TrySetDisplayArea(new Uri(url), new StreamEngine.Net.DisplayArea(), CancellationToken.None).Result);
            Assert.Equal(2, factory.Calls);
        }

        [Theory]
        [InlineData(0.6, 0.3, 0.3, 0.6)]
        [InlineData(0.6, 0.58, 0.55, 0.6)]
        [InlineData(0.99, 0.01, 0.02, 0.98)]
        public void The_dragged_lines_stay_on_screen_and_apart(double rightTo, double leftTo, double left, double right)
        {
            var lines = new ScreenPlaneSetupViewModel();

            lines.RightLineXNormalized = rightTo;
            lines.LeftLineXNormalized = leftTo;

            Assert.Equal(left, lines.LeftLineXNormalized, 10);
            Assert.Equal(right, lines.RightLineXNormalized, 10);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>The SetupDisplay flow's classes joined as Context joins them, on one 1920 x 1080 monitor.</summary>
        private sealed class DisplaySetup : IDisposable
        {
            private readonly VirtualScreen _virtualScreen;
            private readonly IDisplaySetupStorage _storage;

            public DisplaySetup()
            {
                Engine = new EngineStatesFile(EngineStatesFile.Seed);
                var tetConfig = new TestTetConfig();
                tetConfig.AddDisplay(new TestMonitor(MonitorId, new PixelRect(0, 0, 1920, 1080), new PixelSize(1920, 1080)));
                _virtualScreen = new VirtualScreen(tetConfig);
                var storageType = typeof(IDisplaySetupStorage).Assembly.GetType("Tobii.EyeX.Configuration.MonitorMapping.DisplaySetupStorage", true);
                _storage = (IDisplaySetupStorage)Activator.CreateInstance(storageType, Engine.Context, tetConfig);
                Loader = new TrackerDataLoader();
                ViewModel = new MonitorMappingViewModel(_virtualScreen, Loader, _storage, new MovingLinesScreenPlaneSetupFactory(tetConfig), new ScreenPlaneSetupViewModel());
                Model = new MonitorMappingModel(_virtualScreen, tetConfig, new SynchronousInvoker(), new StatisticRecorder(), ViewModel);
                Flow = new SetupDisplayFlow(_virtualScreen, Model, new FlowConfigurationResolver(new InteractionStateProvider(Engine.Context)));
                Flow.Done += (sender, e) => Results.Add(e.ConfigurationResult);
            }

            public EngineStatesFile Engine { get; }

            public TrackerDataLoader Loader { get; }

            public MonitorMappingViewModel ViewModel { get; }

            public MonitorMappingModel Model { get; }

            public SetupDisplayFlow Flow { get; }

            public List<ConfigurationResult?> Results { get; } = new List<ConfigurationResult?>();

            /// <summary>
            /// What StartMapping hands the view model for the only monitor, then the setup view's
            /// Loaded, which starts it.
            /// </summary>
            public MonitorMappingViewModel ShowSetupWindow()
            {
                _virtualScreen.Init();
                ViewModel.PhysicalMonitorInstanceId = MonitorId;
                ViewModel.PersistedMonitorInstanceId = MonitorId;
                ViewModel.EyeTrackerUri = new EyeTrackerUrl(EngineStatesFile.TrackerUrl);
                ViewModel.Start();
                return ViewModel;
            }

            public void Dispose()
            {
                Flow.Dispose();
                _storage.Dispose();
                _virtualScreen.Dispose();
                Engine.Dispose();
            }
        }

        /// <summary>The tracker's data arrives when the test says, load after load, and never holds any: the load fails.</summary>
        private sealed class TrackerDataLoader : IEyeTrackerDataLoader
        {
            private readonly Queue<TaskCompletionSource<CachedEyeTrackerData>> _loads = new Queue<TaskCompletionSource<CachedEyeTrackerData>>();

            public int Calls => Tokens.Count;

            public List<CancellationToken> Tokens { get; } = new List<CancellationToken>();

            public Task<CachedEyeTrackerData> LoadEyeTrackerData(EyeTrackerUrl url, CancellationToken cancellationToken)
            {
                Tokens.Add(cancellationToken);
                var load = new TaskCompletionSource<CachedEyeTrackerData>();
                _loads.Enqueue(load);
                return load.Task;
            }

            public void Finish(CachedEyeTrackerData data)
            {
                _loads.Dequeue().SetResult(data);
            }

            public void Dispose()
            {
            }
        }

        /// <summary>Opens the trackers the test gives, call by call; past ten calls it fails, ending attempts that would never end.</summary>
        private sealed class TrackerFactory : IConnectedEyeTrackerFactory
        {
            private readonly Func<int, IConnectedEyeTracker> _tracker;

            public TrackerFactory(Func<int, IConnectedEyeTracker> tracker)
            {
                _tracker = tracker;
            }

            public int Calls { get; private set; }

            public IConnectedEyeTracker CreateConnectedEyeTracker(EyeTrackerUrl url)
            {
                Assert.True(++Calls <= 10, "the attempts never end");
                return _tracker(Calls);
            }
        }

        /// <summary>The same for the other version's setup, whose storage holds no mapping.</summary>
        private sealed class StandardMappingLoader : Configuration.StandardMapping.IEyeTrackerDataLoader, Configuration.StandardMapping.IDisplaySetupStorage
        {
            private readonly Queue<TaskCompletionSource<Configuration.StandardMapping.CachedEyeTrackerData>> _loads = new Queue<TaskCompletionSource<Configuration.StandardMapping.CachedEyeTrackerData>>();

            public List<CancellationToken> Tokens { get; } = new List<CancellationToken>();

            public Task<Configuration.StandardMapping.CachedEyeTrackerData> LoadEyeTrackerData(Uri url, CancellationToken cancellationToken)
            {
                Tokens.Add(cancellationToken);
                var load = new TaskCompletionSource<Configuration.StandardMapping.CachedEyeTrackerData>();
                _loads.Enqueue(load);
                return load.Task;
            }

            public void Finish()
            {
                _loads.Dequeue().SetResult(null);
            }

            public Task<Configuration.StandardMapping.EyeTrackerToMonitorMapping> TryGetDisplaySetupForEyeTrackerAndMonitor(Uri eyeTrackerUrl, Config.PhysicalMonitorInstanceId physicalMonitorInstanceId, CancellationToken token) =>
                Task.FromResult<Configuration.StandardMapping.EyeTrackerToMonitorMapping>(null);

            public Task<bool> TryStoreDisplaySetup(Configuration.StandardMapping.EyeTrackerToMonitorMapping monitorMapping, CancellationToken token) => throw new NotSupportedException();

            public Task<Config.PhysicalMonitorInstanceId> TryGetMonitorInstanceId(Uri eyeTrackerUrl, CancellationToken token) => throw new NotSupportedException();

            public void Dispose()
            {
            }
        }
    }
}
