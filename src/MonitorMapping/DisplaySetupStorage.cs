/*
 * Stores and reads back one eye-tracker-to-monitor mapping in the interaction engine's state tree
 * through IContext. TryStoreDisplaySetup sends three writes in a fixed order: the tracker's
 * primary monitor, the monitor's physical size and the geometry external offset. Each write is
 * bounded by the timeout, and cancellation is checked between writes. Reading goes to the
 * component.* paths under compound keys of the form "{key}.path": the size is required, while a
 * missing offset still yields a mapping. GetGeometryKey builds the geometry key for both
 * directions, so a stored offset is found again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Tobii.Common.Logging;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.TetConfig;
using Tobii.Interaction.Client;
using Tobii.Interaction.Model;

namespace Tobii.EyeX.Configuration.MonitorMapping
{
    /// <summary>
    /// Rebuilds PropertyBag trees and issues state calls on every store or read; between calls it
    /// holds only the context and the native config handle.
    /// </summary>
    internal class DisplaySetupStorage : DisposableBase, IDisplaySetupStorage
    {
        private readonly IContext _context;

        /// <summary>
        /// Each SetStateAsync call is waited on for at most this long; a write that is still
        /// pending after the timeout ends the store with false.
        /// </summary>
        private const int WaitForSetStateTimeoutMS = 3000;
        /// <summary>
        /// Used only to ask whether a monitor is removable when building the geometry key.
        /// </summary>
        private readonly ITetConfigNativeMethods _tetConfig;
        /// <summary>
        /// The two component.* paths are read back, and the three signal.* paths are written.
        /// TrackingSpacesPath holds the monitor size and TrackingSpacesGeometriesPath holds the
        /// offset.
        /// </summary>
        private const string TrackingSpacesPath = "component.trackingSpaces.spaces";
        private const string TrackingSpacesGeometriesPath = "component.trackingSpaces.geometries";
        private const string TrackingSpacesMappingsAddPath = "signal.tracker.trackingSpaces.mappings.set";
        private const string TrackingSpacesSetPath = "signal.tracker.trackingSpaces.spaces.set";
        private const string TrackingSpacesGeometriesSetPath = "signal.tracker.trackingSpaces.geometries.set";

        public DisplaySetupStorage(IContext context, ITetConfigNativeMethods tetConfig)
        {
            _context = context;
            _tetConfig = tetConfig;
        }

        /// <summary>
        /// Returns false, without throwing, on timeout, cancellation or any exception. A partial
        /// store is possible, because the writes already sent stay sent when a later step fails.
        /// </summary>
        public Task<bool> TryStoreDisplaySetup(EyeTrackerToMonitorMapping monitorMapping, CancellationToken token)
        {
            return Task.Run(() =>
            {
                try
                {
                    // A write not done within the timeout ends the store with false.
                    if (!_context.SetStateAsync(TrackingSpacesMappingsAddPath, CreateEyeTrackerTrackingSpaceBag(monitorMapping))
                        .Wait(WaitForSetStateTimeoutMS))
                    {
                        return false;
                    }

                    // Cancellation is checked only between writes. A token cancelled before the
                    // call still lets the first write go out, and a cancel during the last write
                    // does not stop a true result.
                    if (token.IsCancellationRequested)
                    {
                        return false;
                    }

                    if (!_context.SetStateAsync(TrackingSpacesSetPath, CreateTrackingSpacesBag(monitorMapping))
                        .Wait(WaitForSetStateTimeoutMS))
                    {
                        return false;
                    }

                    if (token.IsCancellationRequested)
                    {
                        return false;
                    }

                    if (!_context.SetStateAsync(TrackingSpacesGeometriesSetPath, CreateEyeTrackerGeometryBag(monitorMapping))
                        .Wait(WaitForSetStateTimeoutMS))
                    {
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception counts as a failed store, including one thrown while building
                    // a bag. The result is a logged warning and false.
                    this.LogWarning("Failed to write display setup to interaction engine: " + ex);
                    return false;
                }
            });
        }

        public Task<EyeTrackerToMonitorMapping> TryGetDisplaySetupForEyeTrackerAndMonitor(
            EyeTrackerUrl eyeTrackerUrl, string physicalMonitorInstanceId)
        {
            return Task.Run(() =>
            {
                // Runs on a pool thread because the lookups below block on .Result.
                return GetEyeTrackerToMonitorMapping(eyeTrackerUrl, physicalMonitorInstanceId);
            });
        }

        private EyeTrackerToMonitorMapping GetEyeTrackerToMonitorMapping(EyeTrackerUrl eyeTrackerUrl,
            string physicalMonitorInstanceId)
        {
            Size monitorSizeMillimeters;
            // A missing size makes the whole mapping unavailable, so the caller gets null.
            if (!TryGetPhysicalMonitorSizeMillimeters(physicalMonitorInstanceId, out monitorSizeMillimeters))
            {
                this.LogInfo("No stored value of monitor size");
                return null;
            }

            this.LogInfo(string.Format("Stored monitors size {0}, {1}", monitorSizeMillimeters.Width, monitorSizeMillimeters.Height));

            Vector3 externalOffsetMillimeters;
            // A missing offset is only logged. The out value is then Vector3.Zero, so the mapping
            // is still built with a zero offset.
            if (!TryGetExternalOffsetMillimeters(eyeTrackerUrl.ToString(), physicalMonitorInstanceId,
                out externalOffsetMillimeters))
            {
                this.LogInfo(string.Format("No stored value of xOffsetMm for monitor {0}", physicalMonitorInstanceId));
            }

            return new EyeTrackerToMonitorMapping(eyeTrackerUrl, physicalMonitorInstanceId,
                monitorSizeMillimeters, externalOffsetMillimeters);
        }

        private bool TryGetPhysicalMonitorSizeMillimeters(string monitorInstanceId, out Size physicalMonitorSizeMillimeters)
        {
            try
            {
                // For a monitor id M, the keys become "{M}.component.trackingSpaces.spaces" and
                // "{M}.component.trackingSpaces.spaces.PhysicalMonitorSizeMm".
                const string path = "." + TrackingSpacesPath;
                var trackingSpacesCompoundKey = "{" + monitorInstanceId + "}" + path;
                var physicalMonitorSizeKey = trackingSpacesCompoundKey + ".PhysicalMonitorSizeMm";
                // Blocks on the task. A failure of the task surfaces here as an exception and
                // lands in the catch below.
                var monitorConfigState = _context.GetStateAsync(trackingSpacesCompoundKey).Result;
                // True is returned whenever no exception is thrown, whatever value this lookup
                // yields.
                physicalMonitorSizeMillimeters = monitorConfigState.GetStateValueOrDefault<Size>(physicalMonitorSizeKey);
                return true;
            }
            catch (Exception ex)
            {
                this.LogInfo("Failed to get physical monitor size from engine for monitor instance id '" +
                             monitorInstanceId + "': " + ex);
            }

            physicalMonitorSizeMillimeters = Size.Empty;
            return false;
        }

        private bool TryGetExternalOffsetMillimeters(string eyeTrackerUrl, string monitorInstanceId, out Vector3 externalOffsetMillimeters)
        {
            // The dotted path is appended after the braced geometry key, just as the size key is
            // built from the monitor id.
            const string path = "." + TrackingSpacesGeometriesPath;
            // The read key is the one CreateEyeTrackerGeometryBag writes under.
            var eyeTrackerMonitorMappingKey = eyeTrackerUrl + " && " + monitorInstanceId;
            try
            {
                eyeTrackerMonitorMappingKey = GetGeometryKey(eyeTrackerUrl, monitorInstanceId);
                var trackingSpacesGeometriesCompoundKey = "{" + eyeTrackerMonitorMappingKey + "}" + path;
                var externalOffsetKey = trackingSpacesGeometriesCompoundKey + ".ExternalOffsetMm";
                var geometryConfigState = _context.GetStateAsync(trackingSpacesGeometriesCompoundKey).Result;
                externalOffsetMillimeters = geometryConfigState.GetStateValueOrDefault<Vector3>(externalOffsetKey);
                return true;
            }
            catch (Exception ex)
            {
                this.LogInfo("Failed to get external offset for compbound key '" + eyeTrackerMonitorMappingKey + "': " + ex);
            }

            externalOffsetMillimeters = Vector3.Zero;
            return false;
        }

        /// <summary>
        /// Builds { trackerUrl: { primary: monitorId } }, which marks this monitor as the tracker's
        /// primary tracking space.
        /// </summary>
        private PropertyBag CreateEyeTrackerTrackingSpaceBag(EyeTrackerToMonitorMapping monitorMapping)
        {
            var primaryTrackingSpaceBag = _context.CreatePropertyBag(PropertyBagType.Object);
            primaryTrackingSpaceBag.CreateProperty("primary").Value = monitorMapping.MonitorInstanceId;
            this.LogInfo(string.Format("Set primary to {0}", monitorMapping.MonitorInstanceId));
            var eyeTrackerTrackingSpaceBag = _context.CreatePropertyBag(PropertyBagType.Object);
            eyeTrackerTrackingSpaceBag.CreateProperty(monitorMapping.EyeTrackerUrl.ToString()).Value = primaryTrackingSpaceBag;
            return eyeTrackerTrackingSpaceBag;
        }

        /// <summary>
        /// Builds { geometryKey: { ExternalOffsetMm: { X, Y, Z } } }.
        /// </summary>
        private PropertyBag CreateEyeTrackerGeometryBag(EyeTrackerToMonitorMapping monitorMapping)
        {
            var geometriesBag = _context.CreatePropertyBag(PropertyBagType.Object);
            geometriesBag.CreateProperty("ExternalOffsetMm").Value = ToPropertyBag(monitorMapping.ExternalOffsetMillimeters);
            this.LogInfo(string.Format("Set ExternalOffsetMm to {0}", monitorMapping.ExternalOffsetMillimeters));

            // TryGetExternalOffsetMillimeters reads under the same key, so the stored offset is
            // found again.
            var compoundKey = GetGeometryKey(monitorMapping.EyeTrackerUrl.ToString(), monitorMapping.MonitorInstanceId);
            var geometryArray = _context.CreatePropertyBag(PropertyBagType.Object);
            geometryArray.CreateProperty(compoundKey).Value = geometriesBag;
            return geometryArray;
        }

        /// <summary>
        /// The geometry key, for the write and the read alike: the tracker URL and the monitor id
        /// joined with " && ", then the mounting cradle for a built-in monitor.
        /// </summary>
        private string GetGeometryKey(string eyeTrackerUrl, string monitorInstanceId)
        {
            var compoundKey = eyeTrackerUrl + " && " + monitorInstanceId;

            // Only a non-removable monitor gets a third key part. For tracker U and monitor M with
            // cradle value C, the key is "U && M && C". A removable monitor, or an empty or null
            // cradle value, leaves it as "U && M".
            if (!_tetConfig.MonitorIsRemovable(monitorInstanceId))
            {
                // A synchronous read of global state. If it throws, the exception goes to the
                // caller: TryStoreDisplaySetup's catch on writes, or
                // TryGetExternalOffsetMillimeters's catch on reads.
                var mountingCradle = _context.GetState("global.trackingSpaces.internalScreen.mountingCradle");
                var mountingCradleValue = mountingCradle.GetStateValueOrDefault<string>();
                if (!string.IsNullOrEmpty(mountingCradleValue))
                {
                    compoundKey += " && " + mountingCradleValue;
                }
            }
            return compoundKey;
        }

        /// <summary>
        /// Builds { monitorId: { PhysicalMonitorSizeMm: { Width, Height } } }, the shape read back
        /// by TryGetPhysicalMonitorSizeMillimeters.
        /// </summary>
        private PropertyBag CreateTrackingSpacesBag(EyeTrackerToMonitorMapping monitorMapping)
        {
            var monitorSizeBag = _context.CreatePropertyBag(PropertyBagType.Object);
            monitorSizeBag.CreateProperty("PhysicalMonitorSizeMm").Value = ToPropertyBag(monitorMapping.MonitorSizeMillimeters);
            this.LogInfo(
                string.Format("Set PhysicalMonitorSizeMm of {0} to {1}, {2}", monitorMapping.MonitorInstanceId,
                    monitorMapping.MonitorSizeMillimeters.Width, monitorMapping.MonitorSizeMillimeters.Height));
            var trackingSpacesBag = _context.CreatePropertyBag(PropertyBagType.Object);
            trackingSpacesBag.CreateProperty(monitorMapping.MonitorInstanceId).Value = monitorSizeBag;
            return trackingSpacesBag;
        }

        /// <summary>
        /// Width and Height are stored as separate properties under a nested object bag.
        /// </summary>
        private PropertyBag ToPropertyBag(Size size)
        {
            var sizeBag = _context.CreatePropertyBag(PropertyBagType.Object);
            sizeBag.CreateProperty("Width").Value = size.Width;
            sizeBag.CreateProperty("Height").Value = size.Height;
            return sizeBag;
        }

        private PropertyBag ToPropertyBag(Vector3 vector)
        {
            var vectorBag = _context.CreatePropertyBag(PropertyBagType.Object);
            vectorBag.CreateProperty("X").Value = vector.X;
            vectorBag.CreateProperty("Y").Value = vector.Y;
            vectorBag.CreateProperty("Z").Value = vector.Z;
            return vectorBag;
        }

        /// <summary>
        /// Holds no disposable resources of its own, so there is nothing to release here.
        /// </summary>
        protected override void Dispose(bool isDisposingManagedResources)
        {
        }
    }
}
