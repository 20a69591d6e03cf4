// Stand-in for the device maker's .NET stream library, which cannot be had: a point in the tracker's space.
namespace Tobii.StreamEngine.Net
{
    using System.Globalization;

    /// <summary>
    /// A point in millimetres in the tracker's coordinate system.
    /// </summary>
    public struct Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
        }
    }
}
