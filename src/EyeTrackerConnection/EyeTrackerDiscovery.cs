/*
 * Enumerates the eye trackers the stream engine lists and opens each one briefly to read its
 * display area, XConfig writability, device info and mounting geometry. The results are kept as a
 * list of EyeTrackerData. That list is shared state guarded by locking on itself:
 * DetectEyeTrackers rebuilds it under the lock, Reset empties it, and DetectedEyeTrackers returns
 * a snapshot. Geometry comes from the tracker when it reports one, else from the specifications
 * provider keyed by model name. Native stream engine log messages go to the debug log.
 */
namespace Tobii.EyeX.Configuration.EyeTrackerConnection
{
    #region Using directives

    using System;
    using System.Collections.Generic;
    using System.Windows.Media.Media3D;
    using Tobii.Common.Logging;
    using Tobii.EyeX.Common.Extensions;
    using Tobii.EyeX.Configuration.Common;
    using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
    using Tobii.EyeX.Configuration.Extensions;
    using Tobii.StreamEngine.Net;
    using Interop = Tobii.StreamEngine.Net.Interop;

    #endregion

    public class EyeTrackerDiscovery : Tobii.EyeX.Common.DisposableBase, IEyeTrackerDiscovery
    {
        private readonly IConnectedEyeTrackerFactory _connectedEyeTrackerFactory;
        private readonly IEyeTrackerSpecificationsProvider _eyeTrackerSpecificationsProvider;
        private readonly CustomLog _customLog;
        private readonly List<EyeTrackerData> _deviceInfos = new List<EyeTrackerData>();

        public EyeTrackerDiscovery(IConnectedEyeTrackerFactory connectedEyeTrackerFactory, IEyeTrackerSpecificationsProvider eyeTrackerSpecificationsProvider)
        {
            if (connectedEyeTrackerFactory == null)
            {
                throw new ArgumentNullException("connectedEyeTrackerFactory");
            }
            _connectedEyeTrackerFactory = connectedEyeTrackerFactory;
            // The specifications provider is not null-checked; it is only used when a tracker
            // reports no geometry of its own.
            _eyeTrackerSpecificationsProvider = eyeTrackerSpecificationsProvider;

            _customLog = new CustomLog
            {
                LogCallback = OnLog
            };
            // The CustomLog is kept in a field, so the callback delegate handed to the factory
            // stays reachable while this object does.
            EyeTrackerFactory.Init(_customLog);
        }

        /// <summary>
        /// Returns a copy of the list taken under the lock, so enumerating it can overlap with
        /// DetectEyeTrackers and Reset.
        /// </summary>
        public IEnumerable<EyeTrackerData> DetectedEyeTrackers
        {
            get
            {
                lock (_deviceInfos)
                {
                    return _deviceInfos.ToArray();
                }
            }
        }

        public void Reset()
        {
            lock (_deviceInfos)
            {
                _deviceInfos.Clear();
            }
        }

        private void OnLog(IntPtr logContext, LogLevel level, string text)
        {
            this.LogDebug("Stream Engine native: [" + level + "] " + text);
        }
        public void DetectEyeTrackers()
        {
            lock (_deviceInfos)
            {
                // The list is emptied before listing, so a failed ListDevices leaves no stale
                // entries. Callers of DetectedEyeTrackers wait on the lock until the whole scan
                // ends.
                _deviceInfos.Clear();
                List<string> urlList;

                var apiResult = Interop.ListDevices(out urlList);
                if (apiResult != ApiResult.Success)
                    throw new TobiiApiException(Tobii.StreamEngine.tobii_error_t.TOBII_ERROR_INTERNAL, "List devices: " + apiResult);

                foreach (var url in urlList)
                {
                    try
                    {   
                        // The using block closes the probe connection after reading; a null result
                        // skips the tracker with a warning.
                        using (var eyeTracker = _connectedEyeTrackerFactory.CreateConnectedEyeTracker(new EyeTrackerUrl(url)))
                        {
                            if (eyeTracker == null)
                            {
                                this.LogWarning("EyeTrackerDiscovery: Could not create eyetracker " + url);
                                continue;
                            }
                            DisplayArea displayArea = eyeTracker.GetDisplayArea();
                            var hasWritablePermissions = eyeTracker.IsXConfigWritable();
                            var trackerInfo = eyeTracker.GetDeviceInfo();
                            DeviceInfo deviceInfo = new DeviceInfo(trackerInfo.serial_number, trackerInfo.model, trackerInfo.generation, trackerInfo.firmware_version);

                            // Prefers geometry stored on the tracker; null means it has none, and
                            // the model's static specifications are used instead.
                            var eyeTrackerSpecification = TryGetDynamicGeometry(eyeTracker, deviceInfo.Model);

                            if (eyeTrackerSpecification == null)
                            {
                                eyeTrackerSpecification = _eyeTrackerSpecificationsProvider.GetSpecifications(deviceInfo.Model);
                            }

                            EyeTrackerData eyeTrackerData = new EyeTrackerData(new ExtendedDeviceInfo(deviceInfo, new Uri(url), hasWritablePermissions, eyeTrackerSpecification), displayArea);
                            _deviceInfos.Add(eyeTrackerData);
                        }
                    }
                    catch (TobiiApiException apiException)
                    {
                        // Only stream engine errors skip a single tracker and let the scan go on.
                        // Any other exception leaves the loop and the lock, with the list holding
                        // the trackers read so far.
                        this.LogWarning("EyeTrackerDiscovery: Could not connect or read data from eye tracker with uri " + url + " " + apiException);
                    }
                    
                }
            }
        }

        /// <summary>
        /// Returns null when the tracker has no usable geometry, so the caller falls back. Result
        /// codes other than internal or not supported are not caught here. They reach the
        /// per-tracker catch and drop that tracker from the list.
        /// </summary>
        private EyeTrackerSpecifications TryGetDynamicGeometry(IConnectedEyeTracker eyeTracker, string modelName)
        {
            try
            {
                var geometryMounting = eyeTracker.GetGeometryMounting();
                
                // A width under 0.01 mm, such as 0, is taken as no geometry.
                if (geometryMounting.width_mm < 0.01)
                {
                    return null; // Backwards compability for eye tracker that does not yet implement API function
                }

                // The static provider derives total width from the model, the guide count and the
                // reported width; the raw guides value is cast straight to NumberOfGuides.
                double totalWidth = EyeTrackerStaticSpecificationsProvider.GetTotalWidth(modelName, (NumberOfGuides)geometryMounting.guides, geometryMounting.width_mm);

                return new EyeTrackerSpecifications((NumberOfGuides)geometryMounting.guides, geometryMounting.width_mm, totalWidth, Angle.FromDegrees(geometryMounting.angle_deg), 
                    new Vector3D(geometryMounting.internal_offset_mm_xyz.x, geometryMounting.internal_offset_mm_xyz.y, geometryMounting.internal_offset_mm_xyz.z), 
                    new Vector3D(geometryMounting.external_offset_mm_xyz.x, geometryMounting.external_offset_mm_xyz.y, geometryMounting.external_offset_mm_xyz.z));
                
            }
            catch (TobiiApiException ex) when (ex.ResultCode == Tobii.StreamEngine.tobii_error_t.TOBII_ERROR_INTERNAL || ex.ResultCode == Tobii.StreamEngine.tobii_error_t.TOBII_ERROR_NOT_SUPPORTED)
            {
                // Backwards compability for eye tracker that does not yet implement API function or does not save the dynamic geometry
                return null; 
            }
        }
    }
}
