namespace Tobii.EyeX.Configuration.Common.DisplayHandling
{
    using System.Globalization;
    using System.Windows;
    using System.Windows.Media;
    using Tobii.EyeX.Common.Mathematics;

    /// <summary>
    /// A rectangle in physical screen pixels, such as a monitor's bounds on the virtual screen.
    /// </summary>
    public struct PixelRect
    {
        public PixelRect(double left, double top, double width, double height)
        {
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public PixelRect(Rect rect)
            : this(rect.IsEmpty ? 0 : rect.X, rect.IsEmpty ? 0 : rect.Y, rect.IsEmpty ? 0 : rect.Width, rect.IsEmpty ? 0 : rect.Height)
        {
        }

        public PixelRect(Rectangle rectangle)
            : this(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height)
        {
        }

        public double Left { get; }

        public double Top { get; }

        public double Width { get; }

        public double Height { get; }

        public double Right => Left + Width;

        public double Bottom => Top + Height;

        /// <summary>The same rectangle as a WPF rectangle, still in pixels.</summary>
        public Rect ToRect()
        {
            return new Rect(Left, Top, Width, Height);
        }

        /// <summary>
        /// The rectangle in the device-independent units of the visual's display (1/96 inch).
        /// </summary>
        public Rect ToDiuRect(Visual visual)
        {
            var source = visual == null ? null : PresentationSource.FromVisual(visual);
            if (source?.CompositionTarget == null)
            {
                return ToRect();
            }

            var fromDevice = source.CompositionTarget.TransformFromDevice;
            return new Rect(fromDevice.Transform(new Point(Left, Top)), fromDevice.Transform(new Point(Right, Bottom)));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2} x {3})", Left, Top, Width, Height);
        }
    }
}
