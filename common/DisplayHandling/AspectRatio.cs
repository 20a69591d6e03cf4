namespace Tobii.EyeX.Configuration.Common.DisplayHandling
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The aspect ratio (width / height) of a monitor or a size, with its orientation.
    /// </summary>
    public sealed class AspectRatio
    {
        /// <summary>The tolerance of the comparisons that are given none.</summary>
        public const double DefaultTolerance = 0.01;

        public AspectRatio(double width, double height)
        {
            Ratio = height != 0 ? width / height : double.NaN;
            Orientation = GetOrientation(width, height);
        }

        public AspectRatio(PixelRect bounds)
            : this(bounds.Width, bounds.Height)
        {
        }

        public AspectRatio(PixelSize size)
            : this(size.Width, size.Height)
        {
        }

        /// <summary>Width divided by height; NaN when the height is zero.</summary>
        public double Ratio { get; }

        public MonitorOrientation Orientation { get; }

        /// <summary>
        /// Whether both have the same ratio within the tolerance; a portrait and a landscape
        /// ratio differ (16:9 is not 9:16).
        /// </summary>
        public bool IsSameAspectRatio(AspectRatio other, double tolerance)
        {
            return other != null && Math.Abs(Ratio - other.Ratio) <= tolerance;
        }

        /// <summary>
        /// Whether both have the same ratio within <see cref="DefaultTolerance"/> once turned the
        /// same way round, so a rotated monitor matches its native resolution.
        /// </summary>
        public bool IsSameIgnoreOrientation(AspectRatio other)
        {
            return IsSameIgnoreOrientation(other, DefaultTolerance);
        }

        /// <summary>
        /// Whether both have the same ratio within the tolerance once turned the same way round
        /// (long side over short side), so 16:9 matches 9:16.
        /// </summary>
        public bool IsSameIgnoreOrientation(AspectRatio other, double tolerance)
        {
            return other != null && Math.Abs(LandscapeRatio - other.LandscapeRatio) <= tolerance;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.###} ({1})", Ratio, Orientation);
        }

        private double LandscapeRatio => Ratio < 1 ? 1 / Ratio : Ratio;

        private static MonitorOrientation GetOrientation(double width, double height)
        {
            // A size without a positive width and height has no orientation.
            if (!(width > 0) || !(height > 0) || width.Equals(height))
            {
                return MonitorOrientation.Undetermined;
            }

            return width > height ? MonitorOrientation.Landscape : MonitorOrientation.Portrait;
        }
    }
}
