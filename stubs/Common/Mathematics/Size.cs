// Stand-in for the device maker's maths library, which cannot be had.
namespace Tobii.EyeX.Common.Mathematics
{
    using System.Globalization;

    /// <summary>A width and a height.</summary>
    public struct Size
    {
        public static readonly Size Empty = new Size(0, 0);

        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }

        public double Height { get; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} x {1}", Width, Height);
        }
    }
}
