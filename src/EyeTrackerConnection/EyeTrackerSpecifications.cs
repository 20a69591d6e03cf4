/*
 * Immutable record of how an eye tracker is mounted: guide count, tracker width and total width,
 * mounting angle, and internal and external offset vectors. All are set once in the constructor
 * and read through private-setter properties.
 */
using System.Windows.Media.Media3D;
using Tobii.EyeX.Common.Extensions;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Extensions;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.EyeTrackerConnection
{
    public class EyeTrackerSpecifications
    {
        public EyeTrackerSpecifications(NumberOfGuides numberOfGuides, double eyeTrackerWidth, double totalWidth, Angle mountingAngle, Vector3D internalOffset, Vector3D externalOffset)
        {
            NumberOfGuides = numberOfGuides;
            EyeTrackerWidth = eyeTrackerWidth;
            // When built from the tracker's mounting geometry, the widths and offsets are in
            // millimetres.
            TotalWidth = totalWidth;
            MountingAngle = mountingAngle;
            InternalOffset = internalOffset;
            ExternalOffset = externalOffset;
        }

        public NumberOfGuides NumberOfGuides { get; private set; }
        public double EyeTrackerWidth { get; private set; }
        public double TotalWidth { get; private set; }
        public Angle MountingAngle { get; private set; }
        public Vector3D InternalOffset { get; private set; }
        public Vector3D ExternalOffset { get; private set; }
    }
}
