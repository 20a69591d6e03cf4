/*
 * Represents a monitor mapping in static mode, built from the monitor's pixel resolution and
 * aspect ratio. The constructor sets the mode to Static. Save passes the stored values, along with
 * the shared mapping fields, to the native static-mapping call, and Clone rebuilds a mapping from
 * the same values.
 */
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.DisplayHandling;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.StreamEngine.Net;
using System;

namespace Tobii.EyeX.Configuration.DisplayHandling
{
    public class StaticMapping : EyeTrackerToMonitorMapping
    {
        private readonly uint _monitorResolutionWidth;
        private readonly uint _monitorResolutionHeight;
        private readonly AspectRatio _aspectRatio;

        public StaticMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, DisplayArea displayArea, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio)
            : base(eyeTrackerUrl, monitorInstanceId, displayArea)
        {
            // Records the mode on the base class. The values stored below can be read only by Save
            // and Clone.
            MappingMode = MappingMode.Static;

            _monitorResolutionWidth = monitorResolutionWidth;
            _monitorResolutionHeight = monitorResolutionHeight;
            _aspectRatio = aspectRatio;
        }

        public override void Save(ITetConfigNativeMethods nativeMethods)
        {
            nativeMethods.SetStaticMapping(EyeTrackerUrl, MonitorInstanceId, _monitorResolutionWidth, _monitorResolutionHeight, _aspectRatio, DisplayArea);
        }

        public override EyeTrackerToMonitorMapping Clone()
        {
            return new StaticMapping(EyeTrackerUrl, MonitorInstanceId, DisplayArea, _monitorResolutionWidth, _monitorResolutionHeight, _aspectRatio);
        }
    }
}
