/*
 * Records which physical monitor the eye tracker at a URL is mapped to, together with the monitor
 * size and the tracker's offset in millimeters; the URL and monitor are fixed at construction,
 * while size and offset stay settable.
 */
using System;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public sealed class EyeTrackerToMonitorMapping
    {
        public EyeTrackerToMonitorMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId,
            Size monitorSizeMillimeters, Vector3 externalOffsetMillimeters)
        {
            EyeTrackerUrl = eyeTrackerUrl;
            MonitorInstanceId = monitorInstanceId;
            MonitorSizeMillimeters = monitorSizeMillimeters;
            ExternalOffsetMillimeters = externalOffsetMillimeters;
        }

        /// <summary>
        /// Leaves size and offset at their default values; MovingLinesScreenPlaneSetupFactory only
        /// reuses a mapping whose size passes its IsMappingValid check.
        /// </summary>
        public EyeTrackerToMonitorMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId)
        {
            EyeTrackerUrl = eyeTrackerUrl;
            MonitorInstanceId = monitorInstanceId;
        }

        public Uri EyeTrackerUrl { get; }

        public PhysicalMonitorInstanceId MonitorInstanceId { get; }
        public Size MonitorSizeMillimeters { get; set; }
        public Vector3 ExternalOffsetMillimeters { get; set; }
    }
}
