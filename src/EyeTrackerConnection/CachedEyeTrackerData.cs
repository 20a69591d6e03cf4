/*
 * Snapshot of one detected eye tracker's URL, serial, model, firmware version, display area,
 * XConfig writability and specifications, held in settable properties apart from the
 * EyeTrackerData it came from. The empty constructor gives a placeholder with no URL.
 */
using System;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.EyeTrackerConnection
{
    public class CachedEyeTrackerData
    {
        public CachedEyeTrackerData(EyeTrackerData eyeTrackerData)
        {
            EyeTrackerUrl = eyeTrackerData.ExtendedDeviceInfo.EyeTrackerUrl;
            EyeTrackerFirmwareVersion = eyeTrackerData.ExtendedDeviceInfo.DeviceInfo.FirmwareVersion;
            ModelName = eyeTrackerData.ExtendedDeviceInfo.DeviceInfo.Model;
            // ProductId takes the device serial number, not a separate product field.
            ProductId = eyeTrackerData.ExtendedDeviceInfo.DeviceInfo.SerialNumber;
            DisplayArea = eyeTrackerData.DisplayArea;
            IsXConfigWritable = eyeTrackerData.ExtendedDeviceInfo.XConfigWritable;
            EyeTrackerSpecifications = eyeTrackerData.ExtendedDeviceInfo.EyeTrackerSpecifications;
        }

        /// <summary>
        /// EyeTrackerSpecifications is not assigned here and stays null.
        /// </summary>
        public CachedEyeTrackerData()
        {
            EyeTrackerUrl = null;
            ProductId = string.Empty;
            ModelName = string.Empty;
            EyeTrackerFirmwareVersion = string.Empty;
            DisplayArea = new DisplayArea();
            IsXConfigWritable = false;
        }

        public Uri EyeTrackerUrl { get; set; }
        public string ProductId { get; set; }
        public string ModelName { get; set; }
        public string EyeTrackerFirmwareVersion { get; set; }
        public DisplayArea DisplayArea { get; set; }

        public bool IsXConfigWritable { get; set; }
        public EyeTrackerSpecifications EyeTrackerSpecifications { get; set; }
    }
}
