// Stand-in for the device maker's .NET stream library, which cannot be had: what a tracker tells of itself.
namespace Tobii.StreamEngine.Net
{
    using System;

    /// <summary>
    /// A tracker's identity. Two infos are equal when all their fields are.
    /// </summary>
    public class DeviceInfo : IEquatable<DeviceInfo>
    {
        public DeviceInfo(string serialNumber, string model, string generation, string firmwareVersion)
        {
            SerialNumber = serialNumber;
            Model = model;
            Generation = generation;
            FirmwareVersion = firmwareVersion;
        }

        public string SerialNumber { get; }

        public string Model { get; }

        public string Generation { get; }

        public string FirmwareVersion { get; }

        public bool Equals(DeviceInfo other)
        {
            return other != null
                   && SerialNumber == other.SerialNumber
                   && Model == other.Model
                   && Generation == other.Generation
                   && FirmwareVersion == other.FirmwareVersion;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DeviceInfo);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((SerialNumber ?? "").GetHashCode() * 397) ^ (Model ?? "").GetHashCode();
            }
        }
    }
}
