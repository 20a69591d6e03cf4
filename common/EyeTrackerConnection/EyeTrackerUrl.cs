namespace Tobii.EyeX.Configuration.Common.EyeTrackerConnection
{
    using System;

    /// <summary>
    ///     The address of an eye tracker as the engine and the command line give it, e.g. "tet-tcp://&lt;id&gt;.local."
    ///     or "tet-usb://&lt;id&gt;". The live program's form of the address; src's EyeTrackerConnection.EyeTrackerUri,
    ///     which builds such addresses from a protocol and a product id, stays for the other version's discovery.
    ///     Two URLs are equal when their text is.
    /// </summary>
    public class EyeTrackerUrl : IEquatable<EyeTrackerUrl>
    {
        private readonly string _url;

        /// <summary>
        ///     Takes the address as given; "" (no tracker known) is allowed.
        /// </summary>
        public EyeTrackerUrl(string url)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }

            _url = url;
        }

        public static bool operator ==(EyeTrackerUrl left, EyeTrackerUrl right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(EyeTrackerUrl left, EyeTrackerUrl right)
        {
            return !(left == right);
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

        /// <summary>
        ///     The address as given.
        /// </summary>
        public override string ToString()
        {
            return _url;
        }
    }
}
