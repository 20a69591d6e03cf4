/*
 * Reads model name, serial number and mounting specifications from a connected eye tracker on a
 * pool thread. It makes up to five attempts, one second apart. Geometry reported by the tracker
 * itself is preferred. When the tracker reports none, the specifications come from the static
 * table by model name, which can leave them null. Only API exceptions are retried, and
 * cancellation ends the retry loop after a failed attempt.
 */
using System.Threading;
using System.Threading.Tasks;
using Tobii.Common.Logging;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.Interaction.Model;
using Tobii.StreamEngine;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace Tobii.EyeX.Configuration.MonitorMapping
{
    public class EyeTrackerDataLoader : DisposableBase, IEyeTrackerDataLoader
    {
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly IEyeTrackerSpecificationsProvider _eyeTrackerSpecificationsProvider;

        /// <summary>
        /// Created on the first load and disposed with this loader.
        /// </summary>
        private CancellationTokenSource _waitForEngineConnectionCts;

        public EyeTrackerDataLoader(IConnectedEyeTrackerFactory connectedEyeTrackerFactory, IEyeTrackerSpecificationsProvider eyeTrackerSpecificationsProvider)
        {
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
            _eyeTrackerSpecificationsProvider = eyeTrackerSpecificationsProvider;
        }

        /// <summary>
        /// Returns null when every attempt fails or cancellation is seen. Other exception types
        /// escape and fault the returned task.
        /// </summary>
        public Task<CachedEyeTrackerData> LoadEyeTrackerData(EyeTrackerUrl url, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                if (_waitForEngineConnectionCts == null)
                {
                    _waitForEngineConnectionCts = new CancellationTokenSource();
                }

                const int maxNumberOfRetries = 5;
                const int sleepTimeBetweenRetriesMs = 1000;
                var numberOfRetries = 0;
                // Worst case: five failed attempts, each followed by a 1000 ms sleep, including
                // one after the last attempt. That is at least five seconds before null.
                while (numberOfRetries < maxNumberOfRetries)
                {
                    try
                    {
                        // The connection is disposed as soon as the data is copied out, so the
                        // returned CachedEyeTrackerData holds no live tracker.
                        using (var connectedEyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(url))
                        {
                            // No tracker yet counts as a failed attempt: the cancellation check,
                            // the sleep and the retry counter below still run.
                            if (connectedEyeTracker != null)
                            {
                                var deviceInfo = connectedEyeTracker.GetDeviceInfo();

                                var dynamicGeometry = TryGetDynamicGeometry(connectedEyeTracker, deviceInfo.model);
                                var eyeTrackerSpecifications =
                                    dynamicGeometry ?? _eyeTrackerSpecificationsProvider.GetSpecifications(deviceInfo.model);

                                return new CachedEyeTrackerData
                                {
                                    EyeTrackerUrl = url,
                                    ModelName = deviceInfo.model,
                                    SerialNumber = deviceInfo.serial_number,
                                    EyeTrackerSpecifications = eyeTrackerSpecifications
                                };
                            }
                        }
                    }
                    catch (TobiiApiException ex)
                    {
                        this.LogWarning("Could not connect or read data from eye tracker with uri " + url + " " + ex);
                    }

                    // Checked only after an attempt has failed, so a running attempt is never cut
                    // short. The token given to Task.Run only stops a start that is already
                    // cancelled.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return null;
                    }

                    Thread.Sleep(sleepTimeBetweenRetriesMs);

                    numberOfRetries++;
                }
                return null;
            }, cancellationToken);
        }

        protected override void Dispose(bool isDisposingManagedResources)
        {
            if (isDisposingManagedResources)
            {
                _waitForEngineConnectionCts?.Dispose();
            }
            base.Dispose(isDisposingManagedResources);
        }

        /// <summary>
        /// Null means "no usable geometry", which makes the caller fall back to the static
        /// specifications.
        /// </summary>
        private static EyeTrackerSpecifications TryGetDynamicGeometry(IConnectedEyeTracker eyeTracker, string modelName)
        {
            try
            {
                var geometry = eyeTracker.GetGeometryMounting();

                // A width under 0.01 mm is treated as no geometry reported at all.
                if (geometry.width_mm < 0.01)
                {
                    return null;
                }

                var totalWidth = EyeTrackerStaticSpecificationsProvider.GetTotalWidth(modelName, (NumberOfGuides) geometry.guides, geometry.width_mm);

                return new EyeTrackerSpecifications(
                    (NumberOfGuides) geometry.guides,
                    geometry.width_mm,
                    totalWidth,
                    Angle.FromDegrees(geometry.angle_deg),
                    new Vector3D(geometry.internal_offset_mm_xyz.x, geometry.internal_offset_mm_xyz.y, geometry.internal_offset_mm_xyz.z),
                    new Vector3D(geometry.external_offset_mm_xyz.x, geometry.external_offset_mm_xyz.y, geometry.external_offset_mm_xyz.z)
                    );
            }
            catch (TobiiApiException ex)
                when (ex.ResultCode == tobii_error_t.TOBII_ERROR_NOT_SUPPORTED ||
                      ex.ResultCode == tobii_error_t.TOBII_ERROR_NOT_AVAILABLE)
            {
                // geometry properties not supported
            }

            return null;
        }
    }
}
