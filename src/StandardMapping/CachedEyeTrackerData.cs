/*
 * Holds a snapshot of one eye tracker's identity, firmware version, display area and
 * specifications. Every property can be set freely, and the constructor supplies the starting
 * values.
 */
using System;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class CachedEyeTrackerData
    {
        public CachedEyeTrackerData()
        {
            // Only the URL and EyeTrackerSpecifications start out null. The strings start empty
            // and DisplayArea starts as a fresh instance, so readers of those never meet null
            // until someone assigns it.
            EyeTrackerUrl = null;
            SerialNumber = string.Empty;
            ModelName = string.Empty;
            EyeTrackerFirmwareVersion = string.Empty;
            DisplayArea = new DisplayArea();
        }

        public Uri EyeTrackerUrl { get; set; }
        public string SerialNumber { get; set; }
        public string ModelName { get; set; }
        public string EyeTrackerFirmwareVersion { get; set; }
        public DisplayArea DisplayArea { get; set; }
        public EyeTrackerSpecifications EyeTrackerSpecifications { get; set; }
    }
}
