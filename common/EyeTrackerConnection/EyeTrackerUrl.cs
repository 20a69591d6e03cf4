using System;

namespace Tobii.EyeX.Configuration.EyeTrackerConnection
{
    /// <summary>
    /// Immutable address of a tracker. The connection string is stored without its scheme, and the
    /// USB flag picks the scheme on output.
    /// </summary>
    public class EyeTrackerUri
    {
        private const string TcpScheme = "tet-tcp://";
        private const string TrueUsbScheme = "tet-usb://";
        private const string LocalSuffix = ".local.";

        private readonly string _connectionString;
        private readonly bool _isTrueUsbEyeTracker;

        public string ConnectionString
        {
            get { return _connectionString; }
        }
        public bool IsTrueUsbEyeTracker
        {
            get { return _isTrueUsbEyeTracker; }
        }

        /// <summary>
        /// Every protocol other than Tcp builds a USB address.
        /// </summary>
        public static EyeTrackerUri CreateUri(Protocol protocol, string productId)
        {
            switch (protocol)
            {
                case Protocol.TcpIP:
                    return CreateTcpUri(productId);

                default:
                    return CreateUsbUri(productId);
            }
        }

        private static EyeTrackerUri CreateTcpUri(string productId)
        {
            // The TCP form always gets the local suffix appended to the product id.
            return new EyeTrackerUri(productId + LocalSuffix, false);
        }

        private static EyeTrackerUri CreateUsbUri(string productId)
        {
            return new EyeTrackerUri(productId, true);
        }

        public static EyeTrackerUri Parse(string eyeTrackerUri)
        {
            if (eyeTrackerUri == null)
            {
                throw new ArgumentNullException("eyeTrackerUri");
            }

            // Scheme matching is ordinal, so a differently cased scheme is rejected.
            if (eyeTrackerUri.StartsWith(TcpScheme, StringComparison.Ordinal))
            {
                return new EyeTrackerUri(eyeTrackerUri.Substring(TcpScheme.Length), false);
            }
            if (eyeTrackerUri.StartsWith(TrueUsbScheme, StringComparison.Ordinal))
            {
                return new EyeTrackerUri(eyeTrackerUri.Substring(TrueUsbScheme.Length), true);
            }

            // Anything other than the two schemes throws, including an empty string.
            throw new UriFormatException("Eye tracker URI format is invalid");
        }

        private EyeTrackerUri(string connectionString, bool isTrueUsbTracker)
        {
            _connectionString = connectionString;
            _isTrueUsbEyeTracker = isTrueUsbTracker;
        }

        /// <summary>
        /// Round-trips with Parse: the scheme stripped there is added back here.
        /// </summary>
        public override string ToString()
        {
            if (_isTrueUsbEyeTracker)
            {
                return TrueUsbScheme + _connectionString;
            }
            return TcpScheme + _connectionString;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var other = obj as EyeTrackerUri;
            if (other == null)
            {
                return false;
            }

            return ConnectionString == other.ConnectionString && IsTrueUsbEyeTracker == other.IsTrueUsbEyeTracker;
        }

        /// <summary>
        /// Hashes the connection string only. This stays consistent with Equals, because equal
        /// objects share that string; a TCP and a USB address with the same string share a hash but
        /// are not equal.
        /// </summary>
        public override int GetHashCode()
        {
            return ConnectionString.GetHashCode();
        }

        /// <summary>
        /// Same rule as Equals(object): both the string and the USB flag must match.
        /// </summary>
        public bool Equals(EyeTrackerUri eyeTrackerUri)
        {
            if (eyeTrackerUri == null)
            {
                return false;
            }

            return ConnectionString == eyeTrackerUri.ConnectionString && IsTrueUsbEyeTracker == eyeTrackerUri.IsTrueUsbEyeTracker;
        }
    }
}
