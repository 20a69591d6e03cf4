namespace Tobii.EyeX.Configuration.Tests.Connection
{
    using System;
    using System.Threading;
    using Tobii.EyeX.Config;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Connection;
    using Tobii.EyeX.Configuration.DisplayHandling;
    using Tobii.EyeX.Configuration.EyeTrackerConnection;
    using Tobii.StreamEngine.Net;
    using Xunit;

    public class SaveConfigurationWorkerTests
    {
        /// <summary>
        /// The tracker connection fails with an exception other than the library's own (here the address is not a
        /// tracker address), so the worker's work ends early and nothing is saved.
        /// </summary>
        [Fact]
        public void A_tracker_address_that_cannot_be_read_is_not_reported_as_saved()
        {
            var machine = new Machine { BackgroundWorkerFactory = new BackgroundWorkerFactory() };
            var data = new CachedEyeTrackerData { EyeTrackerUrl = new Uri("http://IS4-0001/"), ModelName = "IS4", ProductId = "IS4-0001", IsXConfigWritable = true };
            var area = new DisplayArea(new Point3D(-260, 300, 0), new Point3D(260, 300, 0), new Point3D(-260, 10, 0));
            var mapping = new UnknownMapping(data.EyeTrackerUrl, new PhysicalMonitorInstanceId("MONITOR\\DEL40B7\\1")) { DisplayArea = area };
            using (var worker = new SaveConfigurationWorker(machine, null))
            using (var completed = new ManualResetEventSlim())
            {
                bool? saved = null;
                worker.Completed += (sender, e) => { saved = e.Argument; completed.Set(); };

                worker.Start(data, mapping.MonitorInstanceId, mapping);

                Assert.True(completed.Wait(5000));
                Assert.False(saved);
            }
        }
    }
}
