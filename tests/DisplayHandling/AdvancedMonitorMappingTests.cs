/*
 * Checks that a cloned advanced mapping compares equal to the mapping it was cloned from.
 */
namespace Tobii.EyeX.Configuration.Tests.DisplayHandling
{
    using System;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.DisplayHandling;
    using Tobii.EyeX.Configuration.DisplayHandling;
    using Tobii.StreamEngine.Net;
    using Xunit;

    /// <summary>The advanced mapping compared with an unchanged copy of itself.</summary>
    public class AdvancedMonitorMappingTests
    {
        [Fact]
        public void A_mapping_equals_its_clone()
        {
            // Built from a tracker URI, a monitor id, a default display area, empty parameters and
            // landscape orientation. Assert.Equal compares with Equals, so Equals must hold
            // between the mapping and its clone.
            var mapping = new AdvancedMonitorMapping(new Uri("tet-tcp://tracker"), "monitor", new DisplayArea(), AdvancedMappingParameters.Empty, MonitorOrientation.Landscape);

            Assert.Equal(mapping, mapping.Clone());
        }
    }
}
