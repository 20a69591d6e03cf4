/*
 * Checks how the display-setup storage writes a tracker-to-monitor mapping into the engine states
 * and reads it back. The storage is built by reflection with a native-methods object that answers
 * only whether the monitor is removable. That answer decides the key the geometry goes under:
 * tracker and monitor for a removable monitor, or tracker, monitor and mounting cradle for a
 * built-in one. With the engine disconnected, nothing is stored or read.
 */
namespace Tobii.EyeX.Configuration.Tests.InteractionEngine
{
    using System;
    using System.Threading;
    using Tobii.EyeX.Common.Mathematics;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.EyeX.Configuration.MonitorMapping;
    using Tobii.EyeX.Configuration.TetConfig;
    using Tobii.Interaction.Model;
    using Xunit;

    public class DisplaySetupStorageTests
    {
        private const string MonitorId = "MONITOR\\SAM0F99\\4";
        private static readonly EyeTrackerUrl Url = new EyeTrackerUrl(EngineStatesFile.TrackerUrl);

        /// <summary>The live storage is internal to the program; it is made as Context makes it.</summary>
        private static IDisplaySetupStorage Storage(IContext context, bool monitorIsRemovable)
        {
            // Passing true makes GetType throw when the name no longer resolves, instead of
            // returning null and failing later in CreateInstance.
            var type = typeof(IDisplaySetupStorage).Assembly.GetType("Tobii.EyeX.Configuration.MonitorMapping.DisplaySetupStorage", true);
            // CreateInstance with arguments binds only public constructors. The type therefore
            // needs a public one taking the context and the native-methods object, in that order.
            return (IDisplaySetupStorage)Activator.CreateInstance(type, context, new TetConfig(monitorIsRemovable));
        }

        [Fact]
        public void A_stored_display_setup_is_read_back_and_maps_the_tracker_to_the_monitor()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            using (var storage = Storage(engine.Context, true))
            {
                // Reading 509.5 and -12.5 back unchanged shows that fractions and signs survive
                // the round trip through the text file.
                var mapping = new EyeTrackerToMonitorMapping(Url, MonitorId, new Size(509.5, 286.6), new Vector3(-12.5, 4, 0));

                Assert.True(storage.TryStoreDisplaySetup(mapping, CancellationToken.None).Result);

                var readBack = storage.TryGetDisplaySetupForEyeTrackerAndMonitor(Url, MonitorId).Result;
                Assert.Equal(new Size(509.5, 286.6), readBack.MonitorSizeMillimeters);
                Assert.Equal(new Vector3(-12.5, 4, 0), readBack.ExternalOffsetMillimeters);

                string monitorId;
                // The persisted monitor id comes back through InteractionStateProvider, a separate
                // reader of the same context, so the stored mapping is visible outside the
                // storage.
                Assert.True(new InteractionStateProvider(engine.Context).TryGetPersistedMonitorInstanceId(Url, out monitorId));
                Assert.Equal(MonitorId, monitorId);
                // The size is keyed by the monitor alone. The offset is keyed by tracker and
                // monitor joined by " && ".
                Assert.Contains("{" + MonitorId + "}.component.trackingSpaces.spaces.PhysicalMonitorSizeMm.Width = 509.5", engine.Text);
                Assert.Contains("{" + EngineStatesFile.TrackerUrl + " && " + MonitorId + "}.component.trackingSpaces.geometries.ExternalOffsetMm.X = -12.5", engine.Text);
            }
        }

        /// <summary>
        /// A built-in monitor's geometry is stored, and read back, under a key that ends with the mounting cradle.
        /// </summary>
        [Fact]
        public void A_built_in_monitor_keys_its_geometry_by_the_mounting_cradle()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            using (var storage = Storage(engine.Context, false))
            {
                // The cradle is set before storing. Ok is asserted so a failed write stops the
                // test here rather than in the key check below.
                Assert.Equal(Interaction.Framework.ResultCode.Ok, engine.Context.SetState("global.trackingSpaces.internalScreen.mountingCradle", "Cradle2").Result);
                var mapping = new EyeTrackerToMonitorMapping(Url, MonitorId, new Size(344, 194), new Vector3(0, -6, 0));

                Assert.True(storage.TryStoreDisplaySetup(mapping, CancellationToken.None).Result);

                // For a non-removable monitor the offset key gains the cradle as a third part, "
                // && Cradle2". Reading back through the same storage finds the offset under that
                // key.
                Assert.Contains("{" + EngineStatesFile.TrackerUrl + " && " + MonitorId + " && Cradle2}.component.trackingSpaces.geometries.ExternalOffsetMm.Y = -6", engine.Text);
                Assert.Equal(new Vector3(0, -6, 0), storage.TryGetDisplaySetupForEyeTrackerAndMonitor(Url, MonitorId).Result.ExternalOffsetMillimeters);
            }
        }

        [Fact]
        public void Nothing_is_stored_or_read_while_the_engine_is_not_connected()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            using (var storage = Storage(engine.Context, true))
            {
                // Only the connection is turned off; the file and its seed stay. The false and
                // null results therefore come from the connection state alone.
                engine.Host.DisableConnection();
                var mapping = new EyeTrackerToMonitorMapping(Url, MonitorId, new Size(344, 194), Vector3.Zero);

                Assert.False(storage.TryStoreDisplaySetup(mapping, CancellationToken.None).Result);
                Assert.Null(storage.TryGetDisplaySetupForEyeTrackerAndMonitor(Url, MonitorId).Result);
            }
        }

        /// <summary>The monitors as Windows would describe them: only removability is asked here.</summary>
        private sealed class TetConfig : ITetConfigNativeMethods
        {
            private readonly bool _monitorIsRemovable;

            public TetConfig(bool monitorIsRemovable)
            {
                _monitorIsRemovable = monitorIsRemovable;
            }

            /// <summary>
            /// Every monitor id gets the same answer, the one given to the constructor.
            /// </summary>
            public bool MonitorIsRemovable(string monitorInstanceId) => _monitorIsRemovable;

            /// <summary>
            /// Every other member throws, so any call to one of them would fail the test. The store
            /// and read paths tested here ask only MonitorIsRemovable.
            /// </summary>
            public PixelRect GetDisplayDeviceBounds(string monitorInstanceId) => throw new NotSupportedException();

            public string GetDisplayDeviceName(int index) => throw new NotSupportedException();

            public string GetMonitorDeviceName(string displayDeviceName, int index) => throw new NotSupportedException();

            public string GetMonitorByDeviceName(string monitorDeviceName) => throw new NotSupportedException();

            public Size? TryGetMonitorSizeHint(string monitorInstanceId) => throw new NotSupportedException();

            public PixelSize GetNativeResolution(string monitorInstanceId) => throw new NotSupportedException();

            public string GetMonitorThatContainsTracker(EyeTrackerUrl eyeTrackerUri) => throw new NotSupportedException();

            public bool IsHawkMonitorConnected() => throw new NotSupportedException();

            public void SetStandardMapping(Uri eyeTrackerUrl, Tobii.EyeX.Config.PhysicalMonitorInstanceId monitorInstanceId, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio, double leftLineRelativePosition, double rightLineRelativePosition, Tobii.StreamEngine.Net.DisplayArea displayArea) => throw new NotSupportedException();

            public void SetStaticMapping(Uri eyeTrackerUrl, Tobii.EyeX.Config.PhysicalMonitorInstanceId monitorInstanceId, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio, Tobii.StreamEngine.Net.DisplayArea displayArea) => throw new NotSupportedException();

            public void SetAdvancedMapping(Uri eyeTrackerUrl, Tobii.EyeX.Config.PhysicalMonitorInstanceId monitorInstanceId, MonitorOrientation orientation, Tobii.EyeX.Configuration.DisplayHandling.AdvancedMappingParameters parameters, Tobii.StreamEngine.Net.DisplayArea displayArea) => throw new NotSupportedException();
        }
    }
}
