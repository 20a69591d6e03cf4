namespace Tobii.EyeX.Configuration.Tests.EyeTracker
{
    using Tobii.EyeX.Configuration.EyeTrackerConnection;
    using Xunit;

    public class EyeTrackerDiscoveryTests
    {
        /// <summary>The list is enumerated while it is reset, as another thread may do during a detection.</summary>
        [Fact]
        public void The_detected_trackers_can_be_enumerated_while_the_list_is_reset()
        {
            using (var discovery = new EyeTrackerDiscovery(Samples.Factory(), null))
            using (var trackers = discovery.DetectedEyeTrackers.GetEnumerator())
            {
                discovery.Reset();

                Assert.False(trackers.MoveNext());
            }
        }
    }
}
