namespace Tobii.EyeX.Configuration.Common.DisplayHandling
{
    /// <summary>
    /// Which way round a monitor (or a size) is.
    /// </summary>
    public enum MonitorOrientation
    {
        /// <summary>Neither wider nor taller (square), or without a usable width and height.</summary>
        Undetermined,

        /// <summary>Wider than tall.</summary>
        Landscape,

        /// <summary>Taller than wide.</summary>
        Portrait
    }
}
