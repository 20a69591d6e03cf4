/*
 * Checks the calibration storage against a temporary engine states file seeded with profiles Alice
 * and Bob. Storing data into a named profile writes it to the file and makes that profile current.
 * A profile must exist before data can go into it, and an existing profile cannot be created
 * again.
 */
namespace Tobii.EyeX.Configuration.Tests.InteractionEngine
{
    using System;
    using System.Collections.Generic;
    using Tobii.EyeX.Configuration.Calibration;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.Interaction;
    using Xunit;

    public class CalibrationDataStorageTests
    {
        private static readonly EyeTrackerUrl Url = new EyeTrackerUrl(EngineStatesFile.TrackerUrl);
        /// <summary>
        /// The test only checks that these bytes reach the file as their Base64 text.
        /// </summary>
        private static readonly byte[] Data = { 1, 2, 3, 250 };

        [Fact]
        public void Storing_a_calibration_puts_it_into_the_named_profile_and_makes_that_profile_current()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            {
                // .Result blocks until the store has finished, so the file text read below comes
                // after it.
                var stored = new CalibrationDataStorage(engine.Context).TrySetCalibrationData(Url, "Bob", 9, Data).Result;

                Assert.True(stored);
                Assert.Contains("{Bob}.profile.calibration.data = " + Convert.ToBase64String(Data), engine.Text);
                Assert.Contains("{Bob}.profile.calibration.points = 9", engine.Text);

                // A new connection to the same engine finds Bob current.
                using (var host = new Host(engine.Path))
                {
                    // The second host reads the same path. Finding Bob current there shows the
                    // change was written to the file, not only held by the first host's
                    // connection.
                    host.EnableConnection();
                    string profileName;
                    Tobii.Interaction.Framework.TrackedEyes trackedEyes;
                    Assert.True(new InteractionStateProvider(host.Context).TryGetProfileData(out profileName, out trackedEyes));
                    Assert.Equal("Bob", profileName);
                }
            }
        }

        [Fact]
        public void A_guest_calibration_is_stored_once_the_guest_profile_has_been_created()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            {
                var storage = new CalibrationDataStorage(engine.Context);

                // Guest is not among the seeded profiles, so the first store is refused. Once
                // TryCreateNewProfile has added it, the same call succeeds.
                Assert.False(storage.TrySetCalibrationData(Url, "Guest", 9, Data).Result);
                Assert.True(storage.TryCreateNewProfile("Guest").Result);
                Assert.True(storage.TrySetCalibrationData(Url, "Guest", 9, Data).Result);

                List<string> profiles;
                string current;
                Tobii.Interaction.Framework.TrackedEyes trackedEyes;
                var stateProvider = new InteractionStateProvider(engine.Context);
                Assert.True(stateProvider.TryGetProfiles(out profiles));
                // The new profile is listed after the seeded Alice and Bob.
                Assert.Equal(new[] { "Alice", "Bob", "Guest" }, profiles);
                Assert.True(stateProvider.TryGetProfileData(out current, out trackedEyes));
                Assert.Equal("Guest", current);
            }
        }

        [Fact]
        public void A_profile_is_created_only_once()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            {
                // Alice is already in the seed, so creating her again is refused.
                Assert.False(new CalibrationDataStorage(engine.Context).TryCreateNewProfile("Alice").Result);
            }
        }
    }
}
