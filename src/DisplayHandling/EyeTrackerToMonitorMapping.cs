using System;
using Tobii.EyeX.Configuration.Common.Settings;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.EyeX.Config;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.DisplayHandling
{
    /// <summary>
    /// Abstract base class for describing a mapping between an eye tracker and a monitor.
    /// </summary>
    public abstract class EyeTrackerToMonitorMapping
    {
        #region Properties

        public Uri EyeTrackerUrl { get; protected set; }
        public PhysicalMonitorInstanceId MonitorInstanceId { get; protected set; }
        /// <summary>
        /// Unlike the other properties, this one has a public setter, so callers can replace the
        /// area after construction.
        /// </summary>
        public DisplayArea DisplayArea { get; set; }

        /// <summary>
        /// Returns the type of this mapping.
        /// </summary>
        public MappingMode MappingMode { get; protected set; }
        
        #endregion

        #region Constructor

        protected EyeTrackerToMonitorMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, DisplayArea displayArea)
        {
            EyeTrackerUrl = eyeTrackerUrl;
            MonitorInstanceId = monitorInstanceId;
            DisplayArea = displayArea;
        }
        #endregion

        #region Public methods

        /// <summary>
        /// The mapping stored for the tracker and monitor. The configuration library keeps the
        /// mappings it is given in its own service and offers no call to read them back, and the
        /// settings store holds none, so the mapping found is always an <see cref="UnknownMapping"/>:
        /// the mapping pages then start from empty parameters.
        /// </summary>
        public static EyeTrackerToMonitorMapping Load(ISettingsStore settingsStore, ITetConfigNativeMethods nativeMethods, Uri eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, bool isXConfigWritable)
        {
            return new UnknownMapping(eyeTrackerUrl, monitorInstanceId);
        }

        /// <summary>
        /// Called after mapping has finished in order to persist the mapping settings to server and win service.
        /// </summary>
        public abstract void Save(ITetConfigNativeMethods nativeMethods);

        /// <summary>
        /// Returns a copy of this mapping object.
        /// </summary>
        public abstract EyeTrackerToMonitorMapping Clone();
        #endregion

        #region Protected helper methods

        /// <summary>
        /// Combines hashes as h = h * 37 + hash, starting from 23. For example, hashes 1 and 2 give
        /// (23*37+1)*37+2 = 31526. Overflow wraps in an unchecked context. A null element throws
        /// NullReferenceException, and the order of the arguments changes the result.
        /// </summary>
        protected static int ComputeHash(params object[] instancesToHash)
        {
            var hashCode = 23;
            foreach (var obj in instancesToHash)
            {
                hashCode = (hashCode * 37) + obj.GetHashCode();
            }

            return hashCode;
        }
        #endregion
    }
}
