namespace Tobii.EyeX.Configuration.Tests.InteractionEngine
{
    using System.Diagnostics;
    using System.IO;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.Interaction;
    using Xunit;

    public class InteractionEngineConnectorTests
    {
        [Fact]
        public void The_connector_reports_failure_within_its_timeout_when_the_engine_does_not_connect()
        {
            using (var host = new Host(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())))
            using (var connector = new InteractionEngineConnector(host.Context, 300))
            {
                var watch = Stopwatch.StartNew();
                var task = connector.TryEnableConnection();

                Assert.True(task.Wait(3000));
                Assert.False(task.Result);
                Assert.InRange(watch.ElapsedMilliseconds, 250, 3000);
            }
        }

        [Fact]
        public void The_connector_reports_success_when_the_engine_connects()
        {
            using (var engine = new EngineStatesFile(EngineStatesFile.Seed))
            using (var connector = new InteractionEngineConnector(engine.Context, 300))
            {
                engine.Host.DisableConnection();

                Assert.True(connector.TryEnableConnection().Result);
            }
        }
    }
}
