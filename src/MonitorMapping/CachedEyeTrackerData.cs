namespace Tobii.EyeX.Configuration.MonitorMapping
{
    using Common.EyeTrackerConnection;

    /// <summary>
    /// What was read from a tracker for the display setup: its address, model, serial number and mounting
    /// specifications (StandardMapping's CachedEyeTrackerData of the other version, with this version's URL type).
    /// </summary>
    public class CachedEyeTrackerData
    {
        public CachedEyeTrackerData()
        {
            EyeTrackerUrl = null;
            SerialNumber = string.Empty;
            ModelName = string.Empty;
        }

        public EyeTrackerUrl EyeTrackerUrl { get; set; }
        public string SerialNumber { get; set; }
        public string ModelName { get; set; }
        public EyeTrackerSpecifications EyeTrackerSpecifications { get; set; }
    }
}
