/*
 * Reads and writes an eye tracker's monitor mapping, the monitor's physical size and the tracker's
 * external offset as state values in the interaction engine reached through the host. Each public
 * method runs its work on the thread pool. Each first opens an InteractionEngineConnector only to
 * confirm the engine is reachable, and disposes it before touching any state. Storing writes three
 * property bags in sequence. Reading looks up the monitor instance id for a tracker URL, then uses
 * that id to fetch the monitor size and the offset. The keys the readers build must match the keys
 * the bag builders write, including the "url && monitorId" compound key. Failures are logged and
 * returned as false or null instead of being thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Tobii.Common.Logging;
using Tobii.EyeX.Client;
using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Config;
using Tobii.EyeX.Configuration.InteractionEngine;
using Tobii.EyeX.Model;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    internal class DisplaySetupStorage: Tobii.EyeX.Model.DisposableBase, IDisplaySetupStorage
    {
        /// <summary>
        /// The host provides the Context used for reads and for creating bags, and the States used
        /// for writes. It is shared rather than owned, so Dispose leaves it alone.
        /// </summary>
        private readonly Host _host;
        /// <summary>
        /// Each state write is waited on for at most this long; a slower write makes
        /// TryStoreDisplaySetup return false.
        /// </summary>
        private const int WaitForSetStateTimeoutMS = 1000;
        /// <summary>
        /// This timeout is handed to every InteractionEngineConnector created in this class.
        /// </summary>
        private const int WaitForConnectionTimeoutMS = 2000;

        #region State paths
        private const string TrackingSpacesPath = "component.trackingSpaces.spaces";
        private const string TrackingSpacesGeometriesPath = "component.trackingSpaces.geometries";
        /// <summary>
        /// TryStoreDisplaySetup writes the three set paths in this order: mappings, then spaces,
        /// then geometries.
        /// </summary>
        private const string TrackingSpacesMappingsAddPath = "signal.tracker.trackingSpaces.mappings.set";
        private const string TrackingSpacesSetPath = "signal.tracker.trackingSpaces.spaces.set";
        private const string TrackingSpacesGeometriesSetPath = "signal.tracker.trackingSpaces.geometries.set";
        #endregion

        public DisplaySetupStorage(Host host)
        {
            _host = host;
        }

        /// <summary>
        /// Tries to store all parameters of the supplied EyeTrackerToMonitorMapping in the interaction engine.
        /// </summary>
        /// <param name="monitorMapping">EyeTrackerToMonitorMapping instance containing all parameters</param>
        /// <param name="token">A cancellation Token. Used if the user for instance changes tracker plugged in.</param>
        /// <returns>True if successful, false if not.</returns>
        public Task<bool> TryStoreDisplaySetup(EyeTrackerToMonitorMapping monitorMapping, CancellationToken token)
        {
            // Task.Run keeps the blocking Wait and Result calls below off the caller's thread.
            return Task.Run(() =>
            {
                // The connector is used only to confirm the engine is reachable. It is disposed
                // before the writes, which go through _host.States.
                using (var connector = new InteractionEngineConnector(_host.Context, WaitForConnectionTimeoutMS))
                {
                    var enableResult = connector.TryEnableConnection(token);
                    if (!enableResult.Result)
                    {
                        this.LogWarning("Failed to connect to engine within 3 seconds");
                        return false;
                    }
                }

                try
                {
                    // If a write times out or cancellation is seen, the method returns false, but
                    // the earlier writes stay in the engine because nothing here undoes them.
                    if (!_host.States.SetStateValueAsync(TrackingSpacesMappingsAddPath, CreateEyeTrackerTrackingSpaceBag(monitorMapping)).Wait(WaitForSetStateTimeoutMS))
                        return false;
                    // Cancellation is checked only between writes, so a request that arrives
                    // during the last write still yields true once that write completes.
                    if (token.IsCancellationRequested)
                        return false;

                    if (!_host.States.SetStateValueAsync(TrackingSpacesSetPath, CreateTrackingSpacesBag(monitorMapping)).Wait(WaitForSetStateTimeoutMS))
                        return false;
                    if (token.IsCancellationRequested)
                        return false;

                    // The geometry write is keyed by the "url && monitorId" compound key built in
                    // CreateEyeTrackerGeometryBag.
                    if (!_host.States.SetStateValueAsync(TrackingSpacesGeometriesSetPath, CreateEyeTrackerGeometryBag(monitorMapping)).Wait(WaitForSetStateTimeoutMS))
                        return false;

                    return true;
                }
                catch (Exception exception)
                {
                    // Wait wraps a faulted write in an AggregateException; that exception, like
                    // any thrown while building a bag, ends up here as false.
                    this.LogWarning("Failed to write display setup to interaction engine: " + exception.Message);
                    return false;
                } 
            });
        }

        public Task<PhysicalMonitorInstanceId> TryGetMonitorInstanceId(Uri eyeTrackerUrl, CancellationToken token)
        {
            // This only wraps the blocking lookup in Task.Run; all failure handling lives in
            // GetMonitorInstanceId.
            return Task.Run(() => GetMonitorInstanceId(eyeTrackerUrl, token));
        }

        public Task<EyeTrackerToMonitorMapping> TryGetDisplaySetupForEyeTrackerAndMonitor(Uri eyeTrackerUrl, PhysicalMonitorInstanceId physicalMonitorInstanceId, CancellationToken token)
        {
            return Task.Run(() => GetEyeTrackerToMonitorMapping(eyeTrackerUrl, physicalMonitorInstanceId, token));
        }

        /// <summary>
        /// Returns null when there is no connection, no stored id or a failed read. Callers cannot
        /// tell these cases apart except through the log.
        /// </summary>
        private PhysicalMonitorInstanceId GetMonitorInstanceId(Uri eyeTrackerUrl, CancellationToken token)
        {
            // first ensure that we are connected to the engine
            using (var connector = new InteractionEngineConnector(_host.Context, WaitForConnectionTimeoutMS))
            {
                var enableResult = connector.TryEnableConnection(token);
                if (!enableResult.Result)
                {
                    this.LogWarning("Failed to connect to engine within 3 seconds");
                    return null;
                }
            }

            try
            {
                string monitorInstanceId;

                // This calls the private overload with the out string parameter, not the public
                // Task-returning method of the same name.
                if (!TryGetMonitorInstanceId(eyeTrackerUrl, out monitorInstanceId))
                {
                    this.LogInfo("No stored value of monitor size");
                    return null;
                }

                return new PhysicalMonitorInstanceId(monitorInstanceId);
            }
            catch (Exception exception)
            {
                this.LogWarning("Failed to read monitor instance id: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// A missing monitor size produces null, but a missing external offset still produces a
        /// mapping, built with a zero offset.
        /// </summary>
        private EyeTrackerToMonitorMapping GetEyeTrackerToMonitorMapping(Uri eyeTrackerUrl, PhysicalMonitorInstanceId physicalMonitorInstanceId, CancellationToken token)
        {
            // first ensure that we are connected to the engine
            using (var connector = new InteractionEngineConnector(_host.Context, WaitForConnectionTimeoutMS))
            {
                var enableResult = connector.TryEnableConnection(token);
                if (!enableResult.Result)
                {
                    this.LogWarning("Failed to connect to engine within 3 seconds");
                    return null;
                }
            }

            // get physical monitor size from engine
            Size physicalMonitorSize;

            if (!TryGetPhysicalMonitorSizeMillimeters(physicalMonitorInstanceId, out physicalMonitorSize))
            {
                this.LogInfo("No stored value of monitor size");
                return null;
            }

            this.LogInfo($"Stored monitors size {physicalMonitorSize.Width}, {physicalMonitorSize.Height}");

            // Cancellation is checked once, after the size read and before the offset read.
            if (token.IsCancellationRequested)
                return null;

            // get external offset
            Vector3 externalOffset;

            // Unlike the size, a failed offset read is only logged. The mapping is still built
            // with the out value, which is Vector3.Zero when the read threw.
            if (!TryGetExternalOffsetMillimeters(eyeTrackerUrl.ToString(), physicalMonitorInstanceId, out externalOffset))
            {
                this.LogInfo("No stored value of xOffsetMm");
            }

            this.LogInfo($"Stored xOffset {externalOffset}");

            return new EyeTrackerToMonitorMapping(eyeTrackerUrl, physicalMonitorInstanceId, physicalMonitorSize, externalOffset);
        }

        private bool TryGetMonitorInstanceId(Uri eyeTrackerUrl, out string monitorId)
        {
            try
            {
                // The tracker URL in braces forms the state key. This mirrors the nested {url:
                // {primary: id}} bag written by CreateEyeTrackerTrackingSpaceBag.
                var trackingSpacesPath = "{" + eyeTrackerUrl + "}" + ".component.tracker.trackingSpaces.mappings.primary";

                // Result blocks until the state arrives and rethrows a failure as an
                // AggregateException, which the catch below handles.
                var result = _host.Context.GetStateAsync(trackingSpacesPath).Result;

                monitorId = result.GetStateValueOrDefault<string>(trackingSpacesPath);

                this.LogInfo($"Stored monitor id {monitorId ?? ""}");

                // No stored id is reported as such, not as a null id.
                return monitorId != null;
            }
            catch (Exception exception)
            {
                this.LogWarning("Failed to get physical monitor id from engine for url " + eyeTrackerUrl + "': " + exception.Message);
            }

            // This is reached only after an exception, and sets the out parameter so it is
            // assigned on every path.
            monitorId = null;
            return false;
        }

        private bool TryGetPhysicalMonitorSizeMillimeters(PhysicalMonitorInstanceId monitorInstanceId, out Size physicalMonitorSizeMillimeters)
        {
            try
            {
                // The whole spaces compound for the monitor is fetched, then the
                // PhysicalMonitorSizeMm entry is picked from it. This mirrors the layout written
                // by CreateTrackingSpacesBag.
                var trackingSpaceCompound = string.Concat("{", monitorInstanceId, "}", ".component.trackingSpaces.spaces");
                var pmSizePath = trackingSpaceCompound + ".PhysicalMonitorSizeMm";

                var result = _host.Context.GetStateAsync(trackingSpaceCompound).Result;
                physicalMonitorSizeMillimeters = result.GetStateValueOrDefault<Size>(pmSizePath);

                // Returns true whenever the read did not throw, so the size is whatever
                // GetStateValueOrDefault produced, even when nothing was stored.
                return true;
            }
            catch (Exception exception)
            {
                this.LogWarning("Failed to get physical monitor size from engine for monitor instance id '" + monitorInstanceId + "': " + exception.Message);
            }

            // On a failed read the size is Size.Empty and the method returns false.
            physicalMonitorSizeMillimeters = Size.Empty;
            return false;
        }

        private bool TryGetExternalOffsetMillimeters(string eyeTrackerUrl, PhysicalMonitorInstanceId monitorInstanceId, out Vector3 externalOffsetMillimeters)
        {
            // The N-name for the tracking monitor, e.g. {USB\VID_2104&PID_0121\00724\devices\primary} or {VID_3400&PID_2111}
            var trackedMonitorInstanceId = eyeTrackerUrl + " && " + monitorInstanceId;

            try
            {
                // This key must match the one CreateEyeTrackerGeometryBag writes: the URL, " && ",
                // then the monitor instance id.
                var geomCompound = "{" + trackedMonitorInstanceId + "}" + ".component.trackingSpaces.geometries";
                var extOffsetPath = geomCompound + ".ExternalOffsetMm";
           
                var result = _host.Context.GetStateAsync(geomCompound).Result;
                externalOffsetMillimeters = result.GetStateValueOrDefault<Vector3>(extOffsetPath);
                // As with the size, this returns true whenever the read did not throw.
                return true;
            }
            catch (Exception exception)
            {
                this.LogWarning("Failed to get external offset for compbound key '" + trackedMonitorInstanceId + "': " + exception.Message);
            }

            // This zero vector is what GetEyeTrackerToMonitorMapping uses when the offset read
            // fails.
            externalOffsetMillimeters = Vector3.Zero;
            return false;
        }

        private PropertyBag CreateEyeTrackerTrackingSpaceBag(EyeTrackerToMonitorMapping monitorMapping)
        {
            var monitorMappingBag = _host.Context.CreatePropertyBag(PropertyBagType.Ordered); // example: bag: {"DeviceUrl": {"Primary": "monitorId"}}
            // The inner bag maps "primary" to the monitor instance id. The outer bag is keyed by
            // the tracker URL's OriginalString, the same key TryGetMonitorInstanceId reads.
            monitorMappingBag.CreateProperty("primary").Value = monitorMapping.MonitorInstanceId.ToString();

            var eyetrackerTrackingSpaceBag = _host.Context.CreatePropertyBag(PropertyBagType.Ordered);
            eyetrackerTrackingSpaceBag.CreateProperty(monitorMapping.EyeTrackerUrl.OriginalString).Value = monitorMappingBag;

            return eyetrackerTrackingSpaceBag;
        }

        private PropertyBag CreateEyeTrackerGeometryBag(EyeTrackerToMonitorMapping monitorMapping)
        {
            var eyetrackerGeometriesBag = _host.Context.CreatePropertyBag(PropertyBagType.Ordered);
            // The offset is stored as a nested bag with X, Y and Z entries under ExternalOffsetMm,
            // the path TryGetExternalOffsetMillimeters reads.
            eyetrackerGeometriesBag.CreateProperty("ExternalOffsetMm").Value = ToPropertyBag(monitorMapping.ExternalOffsetMillimeters);

            this.LogInfo($"Set ExternalOffsetMm to {monitorMapping.ExternalOffsetMillimeters}");

            // The " && " separator must match the reader in TryGetExternalOffsetMillimeters.
            // Changing either side would stop stored offsets from being found.
            var trackedMonitorInstanceId = monitorMapping.EyeTrackerUrl.OriginalString + " && " + monitorMapping.MonitorInstanceId;
            var geometryBag = _host.Context.CreatePropertyBag(PropertyBagType.Ordered);
            geometryBag.CreateProperty(trackedMonitorInstanceId).Value = eyetrackerGeometriesBag;

            return geometryBag;
        }

        private PropertyBag CreateTrackingSpacesBag(EyeTrackerToMonitorMapping monitorMapping)
        {
            var trackingSpacesBag = _host.Context.CreatePropertyBag(PropertyBagType.Ordered);

            var spaceBag = _host.Context.CreatePropertyBag(PropertyBagType.Ordered);
            // The size is stored as a nested bag with Width and Height under
            // PhysicalMonitorSizeMm, inside a bag keyed by the monitor instance id.
            spaceBag.CreateProperty("PhysicalMonitorSizeMm").Value = ToPropertyBag(monitorMapping.MonitorSizeMillimeters);

            this.LogInfo($"Set PhysicalMonitorSizeMm to {monitorMapping.MonitorSizeMillimeters.Width}, {monitorMapping.MonitorSizeMillimeters.Height}");

            trackingSpacesBag.CreateProperty(monitorMapping.MonitorInstanceId.ToString()).Value = spaceBag;

            return trackingSpacesBag;
        }

        /// <summary>
        /// Builds an ordered bag with Width before Height.
        /// </summary>
        private PropertyBag ToPropertyBag(Size size)
        {
            var propertyBag = _host.Context.CreatePropertyBag(PropertyBagType.Ordered);

            propertyBag.CreateProperty("Width").Value = size.Width;
            propertyBag.CreateProperty("Height").Value = size.Height;

            return propertyBag;
        }

        /// <summary>
        /// Builds an ordered bag with X, Y and Z in that order.
        /// </summary>
        private PropertyBag ToPropertyBag(Vector3 vector)
        {
            var propertyBag = _host.Context.CreatePropertyBag(PropertyBagType.Ordered);

            propertyBag.CreateProperty("X").Value = vector.X;
            propertyBag.CreateProperty("Y").Value = vector.Y;
            propertyBag.CreateProperty("Z").Value = vector.Z;

            return propertyBag;
        }

        /// <summary>
        /// There is nothing to release; the host is not owned by this class.
        /// </summary>
        protected override void Dispose(bool isDisposingManagedResources)
        {
            // no managed or unmanaged resources
        }
    }
}
