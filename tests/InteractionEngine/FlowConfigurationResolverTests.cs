/*
 * Checks how FlowConfigurationResolver turns the engine states, read through an
 * InteractionStateProvider, into the configuration each flow starts with. The full seed gives
 * every value. SeededWithout removes chosen states to show which ones each flow needs and which
 * fall back to defaults. A missing required state, or a disconnected engine, gives null rather
 * than a partly filled configuration.
 */
namespace Tobii.EyeX.Configuration.Tests.InteractionEngine
{
    using System;
    using Tobii.EyeX.Common.Mathematics;
    using Tobii.EyeX.Configuration.ConfigurationFlows;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.Interaction.Framework;
    using Xunit;

    public class FlowConfigurationResolverTests
    {
        private static FlowConfigurationResolver Resolver(EngineStatesFile engine)
        {
            // A fresh provider for every resolver, so nothing one resolver read is kept for
            // another.
            return new FlowConfigurationResolver(new InteractionStateProvider(engine.Context));
        }

        [Fact]
        public void Each_flow_gets_its_configuration_from_the_engine_states()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            {
                var resolver = Resolver(engine);

                // Each value below is seed text parsed into its type. The four screenBounds lines
                // make the 0, 0, 1920, 1080 rectangle, and the displaySize lines make 531 x 299.
                // trackedeyes LeftOnly becomes the enum value, and the two profile lines become
                // the list in index order.
                var calibration = resolver.GetCalibrationConfiguration(CalibrationType.Recalibration);
                Assert.Equal(EngineStatesFile.TrackerUrl, calibration.EyeTrackerUrl.ToString());
                Assert.Equal(new Rectangle(0, 0, 1920, 1080), calibration.ScreenBoundsPixels);
                Assert.Equal(new Size(531, 299), calibration.DisplaySize);
                Assert.Equal("IS4", calibration.EyeTrackerGeneration);
                Assert.Equal("Peripheral", calibration.EyeTrackerIntegrationType);
                Assert.Equal("Alice", calibration.ProfileName);
                Assert.Equal(TrackedEyes.LeftOnly, calibration.TrackedEyes);
                Assert.Equal(new[] { "Alice", "Bob" }, calibration.Profiles);

                var positioning = resolver.GetEyePositioningConfiguration();
                Assert.Equal(new Rectangle(0, 0, 1920, 1080), positioning.ScreenBoundsPixels);
                Assert.Equal("Alice", positioning.ProfileName);

                var resolve = resolver.GetResolveFlowConfiguration();
                Assert.Equal(EyeTrackingConfigurationStatus.Stable, resolve.ConfigurationStatus);
                Assert.Equal("Alice", resolve.ProfileName);

                var displaySetup = resolver.GetDisplaySetupConfiguration();
                // The tracked monitor comes from the mapping state keyed by the seed's tracker URL
                // in braces.
                Assert.Equal("MONITOR\\DEL40B7\\1", displaySetup.TrackedMonitorInstanceId);
            }
        }

        [Theory]
        [InlineData(CalibrationType.GuestCalibration, "Guest")]
        [InlineData(CalibrationType.QuickCalibration, "Guest")]
        [InlineData(CalibrationType.NewProfile, "")]
        public void Only_a_recalibration_takes_the_current_profile(CalibrationType calibrationType, string profileName)
        {
            // Both current-profile lines are removed, so no calibration type has a current profile
            // to take. Recalibration needs one and then gives no configuration, as a row further
            // down shows.
            using (var engine = EngineStatesFile.SeededWithout("eyeTracking.currentprofile"))
            {
                var calibration = Resolver(engine).GetCalibrationConfiguration(calibrationType);

                // Guest and quick calibrations fall back to "Guest", and a new profile to the
                // empty string; each tracks both eyes.
                Assert.Equal(profileName, calibration.ProfileName);
                Assert.Equal(TrackedEyes.Both, calibration.TrackedEyes);
            }
        }

        [Fact]
        public void A_first_user_with_no_profiles_gets_a_new_profile_configuration_with_an_empty_profile_list()
        {
            using (var engine = EngineStatesFile.SeededWithout("eyeTracking.profiles", "eyeTracking.currentprofile"))
            {
                var calibration = Resolver(engine).GetCalibrationConfiguration(CalibrationType.NewProfile);

                // The list is empty, not null, even with no profile lines in the file.
                Assert.Empty(calibration.Profiles);
            }
        }

        [Theory]
        [InlineData("calibration", "eyeTracking.screenBounds")]
        [InlineData("calibration", "eyeTracking.displaySize")]
        [InlineData("calibration", "eyeTracking.info.generation")]
        [InlineData("calibration", "eyeTracking.info.integrationtype")]
        [InlineData("calibration", "eyeTracking.currentprofile.name")]
        [InlineData("positioning", "eyeTracking.screenBounds")]
        [InlineData("positioning", "eyeTracking.currentprofile.name")]
        [InlineData("resolve", "eyeTracking.configurationStatus")]
        public void A_missing_required_state_gives_no_configuration(string flow, string missingState)
        {
            // Each row removes one state path, and the prefix takes all its lines; removing
            // screenBounds drops X, Y, Width and Height together. Calibration needs all five
            // listed states, positioning needs two, and the resolve flow needs only the
            // configuration status.
            using (var engine = EngineStatesFile.SeededWithout(missingState))
            {
                var resolver = Resolver(engine);

                object configuration;
                switch (flow)
                {
                    case "calibration":
                        configuration = resolver.GetCalibrationConfiguration(CalibrationType.Recalibration);
                        break;
                    case "positioning":
                        configuration = resolver.GetEyePositioningConfiguration();
                        break;
                    // Every flow name other than the two above, here only "resolve", goes to the
                    // resolve flow.
                    default:
                        configuration = resolver.GetResolveFlowConfiguration();
                        break;
                }

                Assert.Null(configuration);
            }
        }

        [Fact]
        public void Nothing_resolves_while_the_engine_is_not_connected()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            {
                // The seed stays in the file and only the connection is off, so the nulls come
                // from the connection state.
                engine.Host.DisableConnection();

                // Each assertion builds its own resolver, so the second null does not depend on
                // anything the first call left behind.
                Assert.Null(Resolver(engine).GetResolveFlowConfiguration());
                Assert.Null(Resolver(engine).GetCalibrationConfiguration(CalibrationType.GuestCalibration));
            }
        }
    }
}
