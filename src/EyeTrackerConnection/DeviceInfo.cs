/*
 * Types describing a discovered eye tracker: ExtendedDeviceInfo bundles the stream engine's
 * DeviceInfo with the tracker's URI, XConfig writability and mounting specifications, and
 * EyeTrackerData pairs that with the display area. Equality for both rests on device info, URI and
 * writability. Specifications and display area never take part, so two readings of the same
 * tracker with different geometry compare equal.
 */
using System;
using Tobii.EyeX.Configuration.Common.EyeTrackerConnection;
using Tobii.EyeX.Configuration.Extensions;
using Tobii.StreamEngine.Net;

namespace Tobii.EyeX.Configuration.EyeTrackerConnection
{
    public struct ExtendedDeviceInfo
    {
        private readonly DeviceInfo _deviceInfo;
        private readonly bool _xConfigWritable;
        private readonly Uri _eyeTrackerUrl;
        private readonly EyeTrackerSpecifications _eyeTrackerSpecifications;

        /// <summary>
        /// Builds the URI from the protocol and the device serial number instead of taking one, so
        /// trackers made this way get a URI derived from their serial.
        /// </summary>
        public ExtendedDeviceInfo(DeviceInfo deviceInfo, Protocol protocol, bool xConfigWritable, EyeTrackerSpecifications eyeTrackerSpecifications)
        {
            _deviceInfo = deviceInfo;
            _xConfigWritable = xConfigWritable;
            _eyeTrackerUrl = Common.EyeTrackerConnection.EyeTrackerUrl.CreateUri(protocol, deviceInfo.SerialNumber).ToUri();
            _eyeTrackerSpecifications = eyeTrackerSpecifications;
        }

        /// <summary>
        /// Used by discovery, which already has the URL the device was listed under.
        /// </summary>
        public ExtendedDeviceInfo(DeviceInfo deviceInfo, Uri eyeTrackerUrl, bool xConfigWritable, EyeTrackerSpecifications eyeTrackerSpecifications)
        {
            _deviceInfo = deviceInfo;
            _xConfigWritable = xConfigWritable;
            _eyeTrackerUrl = eyeTrackerUrl;
            _eyeTrackerSpecifications = eyeTrackerSpecifications;
        }

        public DeviceInfo DeviceInfo
        {
            get
            {
                return _deviceInfo;
            }
        }

        public Uri EyeTrackerUrl
        {
            get
            {
                return _eyeTrackerUrl;
            }
        }

        public bool XConfigWritable
        {
            get
            {
                return _xConfigWritable;
            }
        }
        public EyeTrackerSpecifications EyeTrackerSpecifications
        {
            get
            {
                return _eyeTrackerSpecifications;
            }
        }

        public static bool operator ==(ExtendedDeviceInfo devInfo1, ExtendedDeviceInfo devInfo2)
        {
            return devInfo1.Equals(devInfo2);
        }

        public static bool operator !=(ExtendedDeviceInfo devInfo1, ExtendedDeviceInfo devInfo2)
        {
            return !devInfo1.Equals(devInfo2);
        }

        public bool Equals(ExtendedDeviceInfo other)
        {
            // Uri's == operator compares by value, so equal addresses built separately still
            // match.
            return _deviceInfo.Equals(other._deviceInfo) && _eyeTrackerUrl == other._eyeTrackerUrl && _xConfigWritable == other._xConfigWritable;
        }

        public override int GetHashCode()
        {
            // Hashes only device info and URI; leaving writability out stays consistent with
            // Equals, since equal values still hash alike.
            return (_deviceInfo.GetHashCode() * 397) ^ _eyeTrackerUrl.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            // A boxed ExtendedDeviceInfo is unboxed and passed to the typed Equals; any other type
            // gives false.
            return obj is ExtendedDeviceInfo && Equals((ExtendedDeviceInfo) obj);
        }
    }

    public class EyeTrackerData
    {
        public EyeTrackerData(ExtendedDeviceInfo deviceInfo, DisplayArea displayArea)
        {
            ExtendedDeviceInfo = deviceInfo;
            DisplayArea = displayArea;
        }

        public ExtendedDeviceInfo ExtendedDeviceInfo { get; private set; }
        public DisplayArea DisplayArea { get; private set; }

        /// <summary>
        /// Compares device info only; DisplayArea is ignored here and in GetHashCode.
        /// </summary>
        public bool Equals(EyeTrackerData other)
        {
            return ExtendedDeviceInfo.Equals(other.ExtendedDeviceInfo);
        }

        public override int GetHashCode()
        {
            return ExtendedDeviceInfo.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            // Any object that isn't an EyeTrackerData compares unequal.
            return obj is EyeTrackerData && Equals((EyeTrackerData) obj);
        }
    }
}
