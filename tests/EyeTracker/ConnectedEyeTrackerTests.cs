/*
 * Connects to a simulated eye tracker at a fresh URL and checks two things through the
 * connected-tracker wrapper. First, a refused call surfaces as a TobiiApiException carrying the
 * library's result code. Second, gaze samples reach the GazeData event only between StartTracking
 * and StopTracking.
 */
namespace Tobii.EyeX.Configuration.Tests.EyeTracker
{
    using System;
    using System.Threading;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.StreamEngine;
    using Xunit;

    public class ConnectedEyeTrackerTests
    {
        /// <summary>
        /// The callers tell errors apart by the code (e.g. the display setup's data loader falls back to the model's
        /// specifications on NOT_SUPPORTED). The loader itself cannot run under Mono: its specifications hold WPF
        /// Vector3D values.
        /// </summary>
        [Theory]
        [InlineData("unplugged", tobii_error_t.TOBII_ERROR_CONNECTION_FAILED)]
        [InlineData("no geometry", tobii_error_t.TOBII_ERROR_NOT_SUPPORTED)]
        public void A_call_the_tracker_refuses_throws_with_the_libraries_error(string trackerState, tobii_error_t expected)
        {
            var url = Samples.NewUrl();
            var device = SimulatedEyeTracker.At(url);
            // Only the "no geometry" case turns geometry support off. The "unplugged" case keeps
            // it on, so its error comes from the missing device alone.
            device.Settings.GeometrySupported = trackerState != "no geometry";
            if (trackerState == "unplugged")
            {
                device.Unplug();
            }

            // Connecting, reading and disposing all happen inside the action. The expected
            // exception may therefore come from creating the connection as well as from the
            // geometry read.
            Action readGeometry = () =>
            {
                using (var tracker = Samples.Factory().CreateConnectedEyeTracker(new EyeTrackerUrl(url)))
                {
                    tracker.GetGeometryMounting();
                }
            };

            // Assert.Throws matches the exact type, so a subclass of TobiiApiException would fail
            // here.
            Assert.Equal(expected, Assert.Throws<TobiiApiException>(readGeometry).ResultCode);
        }

        [Fact]
        public void Gaze_samples_arrive_while_tracking_and_no_longer_after_it_stops()
        {
            var url = Samples.NewUrl();
            var device = SimulatedEyeTracker.At(url);
            device.Settings.GazeFrequencyHz = 0;
            // Each sample releases the semaphore once. Starting at 0 makes Wait block until the
            // first sample arrives.
            var received = new SemaphoreSlim(0);
            float lastDistance = 0;
            using (var tracker = Samples.Factory().CreateConnectedEyeTracker(new EyeTrackerUrl(url)))
            {
                tracker.GazeData += (sender, sample) =>
                {
                    lastDistance = sample.left.gaze_origin_from_eye_tracker_mm_xyz.z;
                    // Release comes after the write, so lastDistance already holds the sample's
                    // value when Wait returns on the test thread.
                    received.Release();
                };
                tracker.StartTracking();

                device.Feed(Samples.BothEyes(0.5f, 0.5f, 612));
                Assert.True(received.Wait(5000));
                // The third argument to BothEyes, 612, comes back as the left eye's gaze origin z.
                Assert.Equal(612, lastDistance);

                tracker.StopTracking();
                device.Feed(Samples.BothEyes(0.5f, 0.5f, 700));
                // A count left over from an extra sample before the stop would also make this Wait
                // succeed. The test therefore needs exactly one sample delivered while tracking
                // and none after.
                Assert.False(received.Wait(300));
            }
        }
    }
}
