/*
 * Holds a length as millimeters in an immutable class. LengthUnit only names a display choice, and
 * equality and hashing both use the stored double.
 */
namespace Tobii.EyeX.Configuration.Common
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The units a length is shown in.
    /// </summary>
    public enum LengthUnit
    {
        Millimeter,
        Centimeter,
        Inch
    }

    /// <summary>
    /// A length; compared by value.
    /// </summary>
    public sealed class Length : IEquatable<Length>
    {
        /// <summary>
        /// The parameter store writes this in place of a null length.
        /// </summary>
        public static readonly Length Zero = new Length(0);

        private readonly double _millimeters;

        private Length(double millimeters)
        {
            _millimeters = millimeters;
        }

        public double AsMillimeters => _millimeters;

        public static Length FromMillimeters(double millimeters)
        {
            return new Length(millimeters);
        }

        public static bool operator ==(Length a, Length b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(Length a, Length b)
        {
            return !(a == b);
        }

        public bool Equals(Length other)
        {
            // Exact comparison, no tolerance; under double.Equals, NaN equals NaN, consistent with
            // GetHashCode.
            return !ReferenceEquals(other, null) && _millimeters.Equals(other._millimeters);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Length);
        }

        public override int GetHashCode()
        {
            return _millimeters.GetHashCode();
        }

        public override string ToString()
        {
            // Always millimeters in invariant culture, e.g. "25.4 mm", whatever unit is selected.
            return string.Format(CultureInfo.InvariantCulture, "{0} mm", _millimeters);
        }
    }
}
