/*
 * Holds an angle as radians in an immutable class. FromDegrees and AsDegrees convert at the edges,
 * and equality and hashing both use the one stored double, so the two stay consistent.
 */
namespace Tobii.EyeX.Configuration.Common
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The units an angle is shown in.
    /// </summary>
    public enum AngleUnit
    {
        Degrees,
        Radians
    }

    /// <summary>
    /// An angle; compared by value.
    /// </summary>
    public sealed class Angle : IEquatable<Angle>
    {
        public static readonly Angle Zero = new Angle(0);

        private readonly double _radians;

        private Angle(double radians)
        {
            _radians = radians;
        }

        public double AsRadians => _radians;

        /// <summary>
        /// Example: π radians gives π·180/π = 180. There is no wrapping, so 3π gives 540.
        /// </summary>
        public double AsDegrees => _radians * 180 / Math.PI;

        public static Angle FromDegrees(double degrees)
        {
            return new Angle(degrees * Math.PI / 180);
        }

        public static bool operator ==(Angle a, Angle b)
        {
            // Two nulls are equal. A null left side against an instance gives false without
            // calling Equals.
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(Angle a, Angle b)
        {
            return !(a == b);
        }

        public bool Equals(Angle other)
        {
            // Compares exactly, with no tolerance; double.Equals also treats NaN as equal to NaN.
            return !ReferenceEquals(other, null) && _radians.Equals(other._radians);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Angle);
        }

        public override int GetHashCode()
        {
            return _radians.GetHashCode();
        }

        public override string ToString()
        {
            // Invariant culture keeps the decimal point in any locale, e.g. "12.5°".
            return string.Format(CultureInfo.InvariantCulture, "{0}°", AsDegrees);
        }
    }
}
