/*
 * Computes the monitor's display area in the eye tracker's coordinate system, in millimetres, from
 * the physical screen size and the tracker's mounting specification. The constructor stores the
 * screen size, the mounting angle and the internal offset, plus an external offset shifted
 * sideways by xOffset; the setters can replace any of these later. CalculateDisplayArea first lays
 * the screen flat with its bottom edge centred on the origin. It then subtracts the external
 * offset, rotates about the X axis by the mounting angle and finally adds the internal offset.
 * Each step builds a new DisplayArea from TopLeft, TopRight and BottomLeft, so only those three
 * corners are ever carried along.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;
using Tobii.EyeX.Configuration.Common;
using Tobii.EyeX.Configuration.Common.Extensions;
using Tobii.StreamEngine.Net;
using Point3D = System.Windows.Media.Media3D.Point3D;
using TetPoint3D = Tobii.StreamEngine.Net.Point3D;

namespace Tobii.EyeX.Configuration.StandardMapping
{
    public class DisplayAreaFromMovingLinesCalculator
    {
        /// <summary>
        /// Divides the physical width so the screen is centred on X = 0, with half its width on
        /// each side.
        /// </summary>
        private const double HalfDivisor = 2D;

        /// <summary>
        /// A null offset makes its step in CalculateDisplayArea pass the display area through
        /// unchanged.
        /// </summary>
        private Vector3D? _externalOffset;
        private Vector3D? _internalOffset;
        /// <summary>
        /// If this has no value, CalculateDisplayArea throws before any other step runs.
        /// </summary>
        private Size? _physicalScreenSize;
        /// <summary>
        /// Read through AsRadians when rotating; a null angle makes Rotate return the area
        /// untouched.
        /// </summary>
        private Angle _angle;
    
        public DisplayAreaFromMovingLinesCalculator(EyeTrackerSpecifications eyeTrackerSpecifications, Size monitorSize, double xOffset)
        {
            SetPhysicalScreenSize(monitorSize);
            SetXAxisRotation(eyeTrackerSpecifications.MountingAngle);
            SetInternalEyeTrackerOffset(eyeTrackerSpecifications.InternalOffset);

            // xOffset is the horizontal difference between the monitor and the eyetracker (calculated from the markered points).
            // External offset can be negative. The reason for this is that the monitor can be farther from the tracker than the interaction plane, and we need a negative external offset to make the total offset from the tracker as expected. Example: tracker 40mm from display, interaction plane 50mm from the display, then we need a negative external offset, or e.g. an interaction distance of 1 meter. 
            var externalOffset = eyeTrackerSpecifications.ExternalOffset;
            // Vector3D is a struct, so this changes a local copy and the specification's own
            // ExternalOffset is left as it was. For example, an external X of 0 with an xOffset of
            // 15 stores 15 here.
            externalOffset.X += xOffset;
            SetExternalEyeTrackerOffset(externalOffset);
        }

        public void SetPhysicalScreenSize(Size size)
        {
            _physicalScreenSize = size;
        }

        public void SetInternalEyeTrackerOffset(Vector3D offset) // mm
        {
            _internalOffset = offset;
        }

        public void SetExternalEyeTrackerOffset(Vector3D offset) // mm
        {
            _externalOffset = offset;
        }

        public void SetXAxisRotation(Angle angle)
        {
            _angle = angle;
        }

        /// <summary>
        /// Calculates the PhysicalDisplayArea
        /// </summary>
        /// <returns>Returns the calculated PhysicalDisplayArea</returns>
        /// <exception cref="InvalidOperationException">Throws if PhysicalScreenSize is null</exception>
        public DisplayArea CalculateDisplayArea()
        {
            // The order is fixed because rotation and translation do not commute: the external
            // offset is removed before tilting and the internal offset is added after it. For
            // example, a 500 x 300 mm screen with zero angle and zero offsets yields TopLeft
            // (-250, 300, 0), TopRight (250, 300, 0) and BottomLeft (-250, 0, 0).
            DisplayArea config = GetPointsFromScreenSize();

            config = AddExternalOffset(config);
            config = Rotate(config);
            config = AddInternalOffset(config);

            return config;
        }

        private static TetPoint3D RotatePointAroundXAxis(TetPoint3D point, double angle)
        {
            // This is a rotation about the X axis by angle radians: X is kept while Y and Z turn.
            // For example, an angle of π/2 maps (x, 300, 0) to about (x, 0, 300).
            double x = point.X;
            double y = point.Y * Math.Cos(angle) - point.Z * Math.Sin(angle);
            double z = point.Y * Math.Sin(angle) + point.Z * Math.Cos(angle);

            // A NaN or infinite result, such as one from a NaN input coordinate or an infinite
            // angle, becomes an InvalidOperationException, so a broken area is never returned.
            if (double.IsInfinity(x) || double.IsNaN(x) ||
                double.IsInfinity(y) || double.IsNaN(y) ||
                double.IsInfinity(z) || double.IsNaN(z))
            {
                throw new InvalidOperationException("Could not perform rotation.");
            }

            return new TetPoint3D(x,y,z);
        }

        private DisplayArea Rotate(DisplayArea config)
        {
           if (_angle != null)
           {
                // All three corners use the same radian value, so the area keeps its size and
                // shape and only tilts.
                double angleRadians = _angle.AsRadians;
                
                var displayAreaAfterAngle = new DisplayArea(RotatePointAroundXAxis(config.TopLeft, angleRadians),
                                                            RotatePointAroundXAxis(config.TopRight, angleRadians),
                                                            RotatePointAroundXAxis(config.BottomLeft, angleRadians));
                return displayAreaAfterAngle;
            }
            return config;
        }

        private DisplayArea AddExternalOffset(DisplayArea config)
        {
            if (_externalOffset != null)
            {
                // The external offset is subtracted from every corner. For example, an offset of
                // (0, -20, 20) moves TopLeft from (-250, 300, 0) to (-250, 320, -20).
                var extOffsetPlaneTopLeft = Point3D.Subtract(config.TopLeft.ToWindowsPoint(), _externalOffset.Value);
                var extOffsetPlaneTopRight = Point3D.Subtract(config.TopRight.ToWindowsPoint(), _externalOffset.Value);
                var extOffsetPlaneBottomLeft = Point3D.Subtract(config.BottomLeft.ToWindowsPoint(), _externalOffset.Value);

                return new DisplayArea(extOffsetPlaneTopLeft.ToTetPoint(), extOffsetPlaneTopRight.ToTetPoint(), extOffsetPlaneBottomLeft.ToTetPoint());
            }
            return config;
        }

        private DisplayArea AddInternalOffset(DisplayArea config)
        {
            if (_internalOffset != null)
            {
                // The internal offset is added, the opposite sign to the external step. Because it
                // is applied after rotation, it is measured along the tracker's own axes.
                var intOffsetPlaneTopLeft = Point3D.Add(config.TopLeft.ToWindowsPoint(), _internalOffset.Value);
                var intOffsetPlaneTopRight = Point3D.Add(config.TopRight.ToWindowsPoint(), _internalOffset.Value);
                var intOffsetPlaneBottomLeft = Point3D.Add(config.BottomLeft.ToWindowsPoint(), _internalOffset.Value);

                return new DisplayArea(intOffsetPlaneTopLeft.ToTetPoint(), intOffsetPlaneTopRight.ToTetPoint(), intOffsetPlaneBottomLeft.ToTetPoint());
            }
            return config;
        }

        private DisplayArea GetPointsFromScreenSize()
        {
            if (!_physicalScreenSize.HasValue)
            {
                throw new InvalidOperationException("Cannot calculate X configuration without physical screen size parameter properly set.");
            }

            // The left corners sit at minus half the width and the right corners at plus half. The
            // height is used whole because the bottom edge lies on Y = 0, and every corner starts
            // at Z = 0.
            var physicalScreenSizeX = this._physicalScreenSize.Value.Width / HalfDivisor;
            var physicalScreenSizeY = this._physicalScreenSize.Value.Height;

            var physicalDisplayBottomLeft = new TetPoint3D(-physicalScreenSizeX, 0, 0);
            var physicalDisplayTopLeft = new TetPoint3D(-physicalScreenSizeX, physicalScreenSizeY, 0);
            var physicalDisplayTopRight = new TetPoint3D(physicalScreenSizeX, physicalScreenSizeY, 0);
            
            // The argument order is TopLeft, TopRight, BottomLeft, the same order used by every
            // DisplayArea built in this class.
            return new DisplayArea(physicalDisplayTopLeft, physicalDisplayTopRight, physicalDisplayBottomLeft);
        }
    }
}
