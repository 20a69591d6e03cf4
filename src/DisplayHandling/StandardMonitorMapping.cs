/*
 * Represents a monitor mapping in standard mode, described by the monitor's pixel resolution, an
 * aspect ratio and two relative line positions. All values are fixed at construction. Save passes
 * them, together with the shared mapping fields, to the native standard-mapping call, and Clone
 * builds a new mapping from the same values.
 */
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.DisplayHandling;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.StreamEngine.Net;
using System;

namespace Tobii.EyeX.Configuration.DisplayHandling
{
    public sealed class StandardMonitorMapping : EyeTrackerToMonitorMapping
    {
        /// <summary>
        /// The resolution has no public getter; only Save and Clone read it.
        /// </summary>
        private readonly uint _monitorResolutionWidth;
        private readonly uint _monitorResolutionHeight;
        private readonly AspectRatio _aspectRatio;

        /// <summary>
        /// These positions are passed to the native call exactly as given; this class enforces no
        /// range or ordering between them.
        /// </summary>
        private readonly double _leftLineRelativePosition;
        private readonly double _rightLineRelativePosition;

        public StandardMonitorMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, DisplayArea displayArea, uint monitorResolutionWidth, uint monitorResolutionHeight, AspectRatio aspectRatio, double leftLineRelativePosition, double rightLineRelativePosition)
            : base(eyeTrackerUrl, monitorInstanceId, displayArea)
        {
            // Recorded on the base class so the mapping reports itself as Standard.
            MappingMode = MappingMode.Standard;

            _monitorResolutionWidth = monitorResolutionWidth;
            _monitorResolutionHeight = monitorResolutionHeight;
            _aspectRatio = aspectRatio;
            _leftLineRelativePosition = leftLineRelativePosition;
            _rightLineRelativePosition = rightLineRelativePosition;
        }

        public AspectRatio AspectRatio
        {
            get { return _aspectRatio; }
        }

        public double LeftLineRelativePosition
        {
            get { return _leftLineRelativePosition; }
        }

        public double RightLineRelativePosition
        {
            get { return _rightLineRelativePosition; }
        }

        public override void Save(ITetConfigNativeMethods nativeMethods)
        {
            nativeMethods.SetStandardMapping(EyeTrackerUrl, MonitorInstanceId, _monitorResolutionWidth, _monitorResolutionHeight, _aspectRatio, _leftLineRelativePosition, _rightLineRelativePosition, DisplayArea);
        }

        public override EyeTrackerToMonitorMapping Clone()
        {
            return new StandardMonitorMapping(EyeTrackerUrl, MonitorInstanceId, DisplayArea, _monitorResolutionWidth, _monitorResolutionHeight, AspectRatio, LeftLineRelativePosition, RightLineRelativePosition);
        }
    }
}
