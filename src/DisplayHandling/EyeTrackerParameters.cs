namespace Tobii.EyeX.Configuration.DisplayHandling
{
    using System.Windows.Media.Media3D;
    using Common;

    /// <summary>
    /// Where an eye tracker turns when it is tilted: its pivot, in the tracker's own coordinates
    /// (millimeters, x to the right, y up, z towards the user), and the stand that carries it.
    /// </summary>
    public class EyeTrackerParameters
    {
        /// <summary>The point the tracker turns about, in its own coordinates.</summary>
        public Vector3D Pivot { get; set; }

        /// <summary>How far the stand lifts the pivot.</summary>
        public Length StandHeight { get; set; }

        /// <summary>How far the stand moves the pivot towards the user.</summary>
        public Length StandLength { get; set; }
    }
}
