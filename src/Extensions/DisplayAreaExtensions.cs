/*
 * Converts between the stream engine's Point3D and DisplayArea types and the EyeX Vector3 and
 * Parallelogram3 types, copying X, Y and Z one to one; the area conversions reuse the point
 * conversions on each corner.
 */
using Tobii.EyeX.Common.Mathematics;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.Extensions
{
    public static class DisplayAreaExtensions
    {
        public static Vector3 ToVector3(this Point3D point3D)
        {
            return new Vector3(point3D.X, point3D.Y, point3D.Z);
        }

        public static Point3D ToPoint3D(this Vector3 vector3)
        {
            return new Point3D(vector3.X, vector3.Y, vector3.Z);
        }

        public static Parallelogram3 ToParallelogram3(this DisplayArea displayArea)
        {
            // A parallelogram is fixed by three corners, so only top-left, top-right and
            // bottom-left are passed; bottom-right is never carried across.
            return new Parallelogram3(displayArea.TopLeft.ToVector3(), displayArea.TopRight.ToVector3(), displayArea.BottomLeft.ToVector3());
        }

        public static DisplayArea ToDisplayArea(this Parallelogram3 displayArea)
        {
            return new DisplayArea(displayArea.TopLeft.ToPoint3D(), displayArea.TopRight.ToPoint3D(), displayArea.BottomLeft.ToPoint3D());
        }
    }
}
