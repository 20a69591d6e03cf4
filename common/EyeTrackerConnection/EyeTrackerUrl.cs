using System;

namespace Tobii.EyeX.Configuration.Common.EyeTrackerConnection
{
	public enum Protocol
	{
		TcpIP,
		Usb
	}

    public class EyeTrackerUrl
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

        public static EyeTrackerUrl CreateUri(Protocol protocol, string productId)
        {
            switch (protocol)
            {
                case Protocol.TcpIP:
                    return CreateTcpUri(productId);

                // Any protocol other than TcpIP, including an undefined enum value, takes the USB
                // form, which keeps the product id unchanged.
                default:
                    return CreateUsbUri(productId);
            }
        }

        private static EyeTrackerUrl CreateTcpUri(string productId)
        {
            return new EyeTrackerUrl(productId + LocalSuffix, false);
        }

        private static EyeTrackerUrl CreateUsbUri(string productId)
        {
            return new EyeTrackerUrl(productId, true);
        }

        public static EyeTrackerUrl Parse(string eyeTrackerUri)
        {
            if (eyeTrackerUri == null)
            {
                throw new ArgumentNullException("eyeTrackerUri");
            }

            if (eyeTrackerUri.StartsWith(TcpScheme, StringComparison.Ordinal))
            {
                return new EyeTrackerUrl(eyeTrackerUri.Substring(TcpScheme.Length), false);
            }
            if (eyeTrackerUri.StartsWith(TrueUsbScheme, StringComparison.Ordinal))
            {
                return new EyeTrackerUrl(eyeTrackerUri.Substring(TrueUsbScheme.Length), true);
            }

            throw new UriFormatException("Eye tracker URI format is invalid");
        }

        /// <summary>
        /// Takes the address as the engine or the command line gives it. "" (no tracker known) is
        /// kept as an empty address; any other text is read as Parse reads it.
        /// </summary>
        public EyeTrackerUrl(string eyeTrackerUri)
        {
            // Parsing into a temporary and copying its fields reuses Parse's rules, so a null
            // argument still throws ArgumentNullException.
            var address = eyeTrackerUri == string.Empty ? new EyeTrackerUrl(string.Empty, false) : Parse(eyeTrackerUri);
            _connectionString = address._connectionString;
            _isTrueUsbEyeTracker = address._isTrueUsbEyeTracker;
        }

        private EyeTrackerUrl(string connectionString, bool isTrueUsbTracker)
        {
            _connectionString = connectionString;
            _isTrueUsbEyeTracker = isTrueUsbTracker;
        }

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
            var other = obj as EyeTrackerUrl;
            if (other == null)
            {
                return false;
            }

            return ConnectionString == other.ConnectionString && IsTrueUsbEyeTracker == other.IsTrueUsbEyeTracker;
        }

        public override int GetHashCode()
        {
            // Hashing only the string keeps Equals' contract, because two equal addresses always
            // have equal strings.
            return ConnectionString.GetHashCode();
        }

        /// <summary>
        /// Same rule as Equals; two nulls are equal.
        /// </summary>
        public static bool operator ==(EyeTrackerUrl left, EyeTrackerUrl right)
        {
            // ReferenceEquals is used here because comparing with == would call this operator
            // again.
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(EyeTrackerUrl left, EyeTrackerUrl right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Compares the same two fields as Equals(object); the null check goes through the
        /// overloaded operator, which returns true only when the argument is null.
        /// </summary>
        public bool Equals(EyeTrackerUrl eyeTrackerUri)
        {
            if (eyeTrackerUri == null)
            {
                return false;
            }

            return ConnectionString == eyeTrackerUri.ConnectionString && IsTrueUsbEyeTracker == eyeTrackerUri.IsTrueUsbEyeTracker;
        }
    }
}
