using System;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.EyeX.Config;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.DisplayHandling
{
    /// <summary>
    /// DisplayHandling mapping object for representing that a mapping is not done (yet)
    /// </summary>
    public sealed class UnknownMapping : EyeTrackerToMonitorMapping
    {
        #region Constructors

        /// <summary>
        /// Constructs an <see cref="UnknownMapping"/> object connecting PhysicalDisplay with ID monitorInstanceId with EyeTracker with URL eyeTrackerUrl
        /// </summary>
        public UnknownMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId)
            : base(eyeTrackerUrl, monitorInstanceId, new DisplayArea())
        {
            // Set here because the base constructor leaves MappingMode at its default.
            MappingMode = MappingMode.Unknown;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// NOT SUPPORTED!
        /// </summary>
        public override void Save(ITetConfigNativeMethods nativeMethods)
        {
            // Always throws, so the save path must never be given an UnknownMapping.
            throw new NotSupportedException("An UnknownMapping is not meant to and can not be saved.");
        }

        /// <summary>
        /// Returns a copy of this object.
        /// </summary>
        public override EyeTrackerToMonitorMapping Clone()
        {
            // Builds a new empty DisplayArea instead of copying the current one, so any
            // DisplayArea assigned after construction is lost in the clone.
            return new UnknownMapping(EyeTrackerUrl, MonitorInstanceId);
        }
        #endregion
    }
}
