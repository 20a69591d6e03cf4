namespace Tobii.EyeX.Configuration.Common.Extensions
{
    using TetPoint3D = Tobii.StreamEngine.Net.Point3D;
    using WindowsPoint3D = System.Windows.Media.Media3D.Point3D;

    /// <summary>
    /// Conversions between the tracker library's points and WPF's 3-D points, so display-area
    /// corners can be moved with WPF's vector maths. Both are in millimetres.
    /// </summary>
    public static class TetPointExtensions
    {
        public static WindowsPoint3D ToWindowsPoint(this TetPoint3D point)
        {
            return new WindowsPoint3D(point.X, point.Y, point.Z);
        }

        public static TetPoint3D ToTetPoint(this WindowsPoint3D point)
        {
            return new TetPoint3D(point.X, point.Y, point.Z);
        }
    }
}
