/*
 * Checks that the engine connector tries again on every call. A host is pointed at a states file
 * that does not exist yet, so the first TryEnableConnection gives false once the wait set by the
 * 200 runs out. After the seed has been written to that path, the second call connects.
 */
namespace Tobii.EyeX.Configuration.Tests.InteractionEngine
{
    using System.IO;
    using Tobii.EyeX.Configuration.InteractionEngine;
    using Tobii.Interaction;
    using Xunit;

    public class InteractionEngineConnectorTests
    {
        /// <summary>The engine is unreachable on the first call (no states file) and reachable on the second.</summary>
        [Fact]
        public void A_call_after_an_earlier_timeout_waits_again_and_connects()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            using (var host = new Host(path))
            using (var connector = new InteractionEngineConnector(host.Context, 200))
            {
                Assert.False(connector.TryEnableConnection().Result);

                // The file appears only between the two calls, so the second result shows that the
                // connector did not keep the first failure.
                File.WriteAllLines(path, EngineStatesFile.Seed);
                try
                {
                    Assert.True(connector.TryEnableConnection().Result);
                }
                finally
                {
                    // Deleted in finally, so a failing assertion still leaves no file behind. The
                    // using blocks then dispose the connector and the host.
                    File.Delete(path);
                }
            }
        }
    }
}
