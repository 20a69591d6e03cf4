/*
 * Feeds the eye-positioning calculator single gaze samples and checks the hint it gives (Status)
 * and the size it draws the eyes at (EyeSize). Init takes the near and far track box distances
 * plus the three edge settings; InitNormalized takes only the settings. Each ReceiveGazeData call
 * then sets Status and EyeSize from that one sample.
 */
namespace Tobii.EyeX.Configuration.Tests.EyeTracker
{
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.EyePositioning;
    using Tobii.StreamEngine;
    using Xunit;

    public class EyesPositioningParametersCalculatorTests
    {
        // The eye-positioning view model's settings.
        private const double FarEdgeInPercent = 0.15;
        private const double CloseEdgeInPercent = 0.1;
        private const double ValidTrackBoxXYPlaneInPercent = 0.8;

        [Theory]
        [InlineData(0.5f, 0.5f, 650f, true, EyesPositionStatus.Valid)]
        [InlineData(0.5f, 0.5f, 850f, true, EyesPositionStatus.MoveCloser)]
        [InlineData(0.5f, 0.5f, 450f, true, EyesPositionStatus.LeanBack)]
        [InlineData(0.95f, 0.5f, 650f, true, EyesPositionStatus.MoveRight)]
        [InlineData(0.05f, 0.5f, 650f, true, EyesPositionStatus.MoveLeft)]
        [InlineData(0.5f, 0.05f, 650f, true, EyesPositionStatus.MoveDown)]
        [InlineData(0.5f, 0.95f, 650f, true, EyesPositionStatus.MoveUp)]
        [InlineData(0.5f, 0.5f, 650f, false, EyesPositionStatus.CannotTrackBothEyes)]
        public void A_gaze_sample_gives_the_hint_for_where_the_eyes_are(float x, float y, float distanceMm, bool seen, EyesPositionStatus expected)
        {
            var calculator = new EyesPositioningParametersCalculator();
            // The track box runs from 500 to 800 mm here, so 650 is its middle. 450 lies in front
            // of it and gives LeanBack; 850 lies behind it and gives MoveCloser. An x or y of 0.05
            // or 0.95 sits near an edge of the 0 to 1 range and gives a sideways or vertical hint.
            // An unseen sample gives CannotTrackBothEyes wherever it is.
            calculator.Init(500, 800, FarEdgeInPercent, CloseEdgeInPercent, ValidTrackBoxXYPlaneInPercent);

            calculator.ReceiveGazeData(Samples.BothEyes(x, y, distanceMm, seen));

            Assert.Equal(expected, calculator.Status);
        }

        [Fact]
        public void After_the_normalized_setup_a_sample_in_the_middle_of_its_range_is_in_place()
        {
            var calculator = new EyesPositioningParametersCalculator();
            calculator.InitNormalized(FarEdgeInPercent, CloseEdgeInPercent, ValidTrackBoxXYPlaneInPercent);

            // 0.9 is not a millimetre distance; the test counts on it lying mid-range for the
            // normalized setup.
            calculator.ReceiveGazeData(Samples.BothEyes(0.5f, 0.5f, 0.9f));

            Assert.Equal(EyesPositionStatus.Valid, calculator.Status);
        }

        [Theory]
        [InlineData(450f, EyesPositioningParametersCalculator.BigEyeSize)]
        [InlineData(540f, 77)]
        [InlineData(650f, EyesPositioningParametersCalculator.DefaultEyeSize)]
        [InlineData(775f, 37)]
        [InlineData(850f, EyesPositioningParametersCalculator.SmallEyeSize)]
        public void The_eye_size_follows_the_distance_within_the_trackers_track_box(float distanceMm, int expectedEyeSize)
        {
            var url = Samples.NewUrl();
            var device = SimulatedEyeTracker.At(url);
            // The simulated track box spans 500 to 800 mm, the same as the hand-set Init above. So
            // 450 and 850 fall outside it and take the big and small limit sizes, while 650, the
            // middle, takes the default size.
            device.Settings.TrackBoxFrontMm = 500;
            device.Settings.TrackBoxBackMm = 800;
            var calculator = new EyesPositioningParametersCalculator();
            using (var tracker = Samples.Factory().CreateConnectedEyeTracker(new EyeTrackerUrl(url)))
            {
                // As the eye-positioning view model sets the calculator up.
                var trackBox = tracker.GetTrackBox();
                // Only the z values of the front and back corners are passed on. The tracker is
                // disposed before any sample arrives, so the calculator works from these two
                // numbers alone.
                calculator.Init(trackBox.front_lower_left_xyz.z, trackBox.back_lower_left_xyz.z, FarEdgeInPercent, CloseEdgeInPercent, ValidTrackBoxXYPlaneInPercent);
            }

            calculator.ReceiveGazeData(Samples.BothEyes(0.5f, 0.5f, distanceMm));

            // Between the limits the size falls as the distance grows: 77 at 540 mm and 37 at 775
            // mm.
            Assert.Equal(expectedEyeSize, calculator.EyeSize);
        }
    }
}
