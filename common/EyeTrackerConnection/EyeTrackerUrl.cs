// TEMPORARY (issue 5): a minimal EyeTrackerUrl so the engine classes build; issue 4's version replaces it.
namespace Tobii.EyeX.Configuration.Common.EyeTrackerConnection
{
    using System;

    /// <summary>
    ///     The address of a tracker, compared by value.
    /// </summary>
    public class EyeTrackerUrl : IEquatable<EyeTrackerUrl>
    {
        private readonly string _url;

        public EyeTrackerUrl(string url)
        {
            _url = url ?? throw new ArgumentNullException(nameof(url));
        }

        public static bool operator ==(EyeTrackerUrl a, EyeTrackerUrl b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(EyeTrackerUrl a, EyeTrackerUrl b)
        {
            return !(a == b);
        }

        public bool Equals(EyeTrackerUrl other)
        {
            return !ReferenceEquals(other, null) && string.Equals(_url, other._url, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as EyeTrackerUrl);
        }

        public override int GetHashCode()
        {
            return _url.GetHashCode();
        }

        public override string ToString()
        {
            return _url;
        }
    }
}
