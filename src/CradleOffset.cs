/*
 * Carries cradle values read from engine state: an optional external offset and a mounting angle.
 */
using System.Windows.Media.Media3D;
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration
{
    public class CradleOffset
    {
        public Vector3D? ExternalOffset { get; set; }
        public Angle MountingAngle { get; set; }
    }
}
