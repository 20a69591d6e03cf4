// Stand-in for the device maker's stream library of the older generation (namespace M.StreamEngine.Net), which cannot be had.
namespace Tobii.StreamEngine.Net
{
    using System;

    /// <summary>
    ///     Where the display lies in the eye tracker's coordinates: three of its corners. Two areas
    ///     are equal when their corners are; the default value is the area never set.
    /// </summary>
    public struct DisplayArea : IEquatable<DisplayArea>
    {
        public DisplayArea(Point3D topLeft, Point3D topRight, Point3D bottomLeft)
        {
            TopLeft = topLeft;
            TopRight = topRight;
            BottomLeft = bottomLeft;
        }

        public Point3D TopLeft { get; }

        public Point3D TopRight { get; }

        public Point3D BottomLeft { get; }

        public static bool operator ==(DisplayArea left, DisplayArea right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(DisplayArea left, DisplayArea right)
        {
            return !left.Equals(right);
        }

        public bool Equals(DisplayArea other)
        {
            return TopLeft.Equals(other.TopLeft) && TopRight.Equals(other.TopRight) && BottomLeft.Equals(other.BottomLeft);
        }

        public override bool Equals(object obj)
        {
            return obj is DisplayArea && Equals((DisplayArea)obj);
        }

        public override int GetHashCode()
        {
            return (((TopLeft.GetHashCode() * 397) ^ TopRight.GetHashCode()) * 397) ^ BottomLeft.GetHashCode();
        }

        public override string ToString()
        {
            return "TopLeft " + TopLeft + ", TopRight " + TopRight + ", BottomLeft " + BottomLeft;
        }
    }
}
