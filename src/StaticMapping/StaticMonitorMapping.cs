/*
 * Represents a static-mode mapping that keeps the monitor resolution and aspect ratio alongside
 * the base class's tracker URL, monitor id and display area. Save passes these to the native
 * SetStaticMapping call. Clone rebuilds an equal instance through the constructor, which fixes the
 * mode to Static.
 */
using System;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.DisplayHandling;
using Tobii.EyeX.Configuration.DisplayHandling;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.StaticMapping
{
    public class StaticMonitorMapping : EyeTrackerToMonitorMapping
    {
        private readonly uint _monitorResolutionWidth;
        private readonly uint _monitorResolutionHeight;
        private readonly AspectRatio _aspectRatio;

        public StaticMonitorMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, DisplayArea displayArea, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio)
            : base(eyeTrackerUrl, monitorInstanceId, displayArea)
        {
            MappingMode = MappingMode.Static;
            _monitorResolutionWidth = monitorResolutionWidth;
            _monitorResolutionHeight = monitorResolutionHeight;
            _aspectRatio = aspectRatio;
        }

        /// <summary>
        /// No line positions are kept, so only the resolution, aspect ratio and display area reach
        /// the native call with the URL and monitor id.
        /// </summary>
        public override void Save(ITetConfigNativeMethods nativeMethods)
        {
            nativeMethods.SetStaticMapping(EyeTrackerUrl, MonitorInstanceId, _monitorResolutionWidth, _monitorResolutionHeight, _aspectRatio, DisplayArea);
        }

        public override EyeTrackerToMonitorMapping Clone()
        {
            return new StaticMonitorMapping(EyeTrackerUrl, MonitorInstanceId, DisplayArea, _monitorResolutionWidth, _monitorResolutionHeight, _aspectRatio);
        }
    }
}
