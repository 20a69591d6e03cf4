/*
 * Connects to an eye tracker at a URL on a worker thread and reads its display area, model, serial
 * number and specifications into a CachedEyeTrackerData. Up to five attempts are made; each one
 * creates a connection through the factory and disposes it, and always calls
 * _context.DisableConnection, whether the attempt succeeds or fails. Between failed attempts the
 * loop checks the caller's token and then pauses one second. Specifications come from the mounting
 * geometry the tracker reports when it reports any, otherwise from the specifications provider
 * keyed by model name. The result is null when every attempt fails or cancellation stops the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Model;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class EyeTrackerDataLoader : DisposableBase, IEyeTrackerDataLoader
    {
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly IEyeTrackerSpecificationsProvider _eyeTrackerSpecificationsProvider;
        private readonly IContext _context;

        /// <summary>
        /// Created on the first LoadEyeTrackerData call, inside the worker task, and disposed in
        /// Dispose.
        /// </summary>
        private CancellationTokenSource _waitForEngineConnectionCts;

        public EyeTrackerDataLoader(IConnectedEyeTrackerFactory connectedEyeTrackerFactory,
            IEyeTrackerSpecificationsProvider eyeTrackerSpecificationsProvider, IContext context)
        {
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
            _eyeTrackerSpecificationsProvider = eyeTrackerSpecificationsProvider;
            _context = context;
        }

        // Load the data from the eyetracker. If the eyetracker is not yet connected, wait for it to reconnect.
        public Task<CachedEyeTrackerData> LoadEyeTrackerData(Uri url, CancellationToken cancellationToken)
        {
            // The token passed to Task.Run only stops the task from starting; once it runs, the
            // loop polls the token itself after each failed attempt.
            return Task.Run(() =>
            {
                if (_waitForEngineConnectionCts == null)
                {
                    _waitForEngineConnectionCts = new CancellationTokenSource();
                }

                // Five attempts with one-second pauses bound the wait to about five seconds plus
                // connection time; the pause also runs after the last failed attempt, before null
                // is returned.
                const int retries = 5;
                for (int i = 0; i < retries; i++)
                {
                    try
                    {
                        using (var connectedEyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(new EyeTrackerUrl(url.OriginalString)))
                        {
                            // A null tracker counts as a failed attempt: the finally block, the
                            // cancellation check and the pause below still run.
                            if (connectedEyeTracker != null)
                            {
                                var displayArea = connectedEyeTracker.GetDisplayArea();
                                var deviceInfo = connectedEyeTracker.GetDeviceInfo();
                                // Geometry read from the device wins and the static table is the
                                // fallback; the table gives null for empty or unknown model names,
                                // so EyeTrackerSpecifications in the result may be null.
                                var specs = TryGetDynamicGeometry(connectedEyeTracker, deviceInfo.model) ?? _eyeTrackerSpecificationsProvider.GetSpecifications(deviceInfo.model);

                                // Returning from inside the using and the try still disposes the
                                // tracker and runs DisableConnection before the value reaches the
                                // caller.
                                return new CachedEyeTrackerData
                                {
                                    EyeTrackerUrl = url,
                                    ModelName = deviceInfo.model,
                                    SerialNumber = deviceInfo.serial_number,
                                    DisplayArea = displayArea,
                                    EyeTrackerSpecifications = specs
                                };
                            }
                        }
                    }
                    catch (TobiiApiException ex)
                    {
                        // Only TobiiApiException is caught and retried; any other exception faults
                        // the task after the finally block has run.
                        this.LogWarning("Could not connect or read data from eye tracker with uri " + url + " " + ex);
                    }
                    finally
                    {
                        _context.DisableConnection();
                    }
                    // Checked only after a failed attempt, so a successful read is returned even
                    // if cancellation was requested meanwhile.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    Thread.Sleep(1 * 1000);
                }

                return null;
            }, cancellationToken);
        }

        protected override void Dispose(bool isDisposingManagedResources)
        {
            if (isDisposingManagedResources)
            {
                // The token source may still be null if LoadEyeTrackerData never ran, hence the
                // null-conditional call.
                _waitForEngineConnectionCts?.Dispose();
            }

            base.Dispose(isDisposingManagedResources);
        }

        private static EyeTrackerSpecifications TryGetDynamicGeometry(IConnectedEyeTracker eyeTracker, string modelName)
        {
            try
            {
                var geo = eyeTracker.GetGeometryMounting();
                // A width below 0.01 mm is taken to mean the tracker reports no mounting geometry,
                // so the caller falls back to the static table.
                if (geo.width_mm < 0.01)
                {
                    return null;
                }

                // The total width depends on the guide count and model name; for example, with one
                // guide it equals geo.width_mm.
                var totalWidthMm = EyeTrackerStaticSpecificationsProvider.GetTotalWidth(modelName, (NumberOfGuides)geo.guides, geo.width_mm);
                return new EyeTrackerSpecifications((NumberOfGuides)geo.guides, geo.width_mm, totalWidthMm, Angle.FromDegrees(geo.angle_deg), new System.Windows.Media.Media3D.Vector3D(geo.internal_offset_mm_xyz.x, geo.internal_offset_mm_xyz.y, geo.internal_offset_mm_xyz.z), new System.Windows.Media.Media3D.Vector3D(geo.external_offset_mm_xyz.x, geo.external_offset_mm_xyz.y, geo.external_offset_mm_xyz.z));
            }
            catch (TobiiApiException ex) when (ex.ResultCode == Tobii.StreamEngine.tobii_error_t.TOBII_ERROR_NOT_SUPPORTED || ex.ResultCode == Tobii.StreamEngine.tobii_error_t.TOBII_ERROR_NOT_AVAILABLE)
            {
                // Trackers that don't support or can't provide mounting geometry fall back to the
                // static table; other API errors reach the catch in LoadEyeTrackerData, which
                // counts the attempt as failed.
                return null;
            }
        }
    }
}
