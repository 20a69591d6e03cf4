/*
 * Describes one eye tracker model's guides, widths, mounting angle and two offset vectors. Only
 * MountingAngle and ExternalOffset can change after construction.
 * DisplayAreaFromMovingLinesCalculator reads the angle and both offsets once, in its constructor.
 */
using System.Windows.Media.Media3D;
using Tobii.EyeX.Configuration.Common;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class EyeTrackerSpecifications
    {
        public EyeTrackerSpecifications(NumberOfGuides numberOfGuides, double eyeTrackerWidth, double totalWidth, Angle mountingAngle, Vector3D internalOffset, Vector3D externalOffset)
        {
            NumberOfGuides = numberOfGuides;
            EyeTrackerWidth = eyeTrackerWidth;
            TotalWidth = totalWidth;
            MountingAngle = mountingAngle;
            InternalOffset = internalOffset;
            ExternalOffset = externalOffset;
        }

        public NumberOfGuides NumberOfGuides { get; private set; }

        public double EyeTrackerWidth { get; private set; }

        public double TotalWidth { get; private set; }

        /// <summary>
        /// A calculator copies this value when it is constructed, so assigning a new angle here
        /// does not affect a calculator that already exists.
        /// </summary>
        public Angle MountingAngle { get; set; }

        /// <summary>
        /// The calculator adds this offset after rotation, in millimetres, so it is measured along
        /// the tracker's axes.
        /// </summary>
        public Vector3D InternalOffset { get; private set; }

        /// <summary>
        /// offset of the physical plane of interaction from the default position (the midpoint between the monitors). This offset vector
        /// does not depend on absolute position on screen of the tracked eye(s)
        /// Example: Using a pcep with the tobii bar resting on top of a laptop screen the external offset should be (0, -height of tobii bar, height of tobii bar)
        /// </summary>
        public Vector3D ExternalOffset { get; set; }
    }
}
