// Stand-in for the device maker's configuration library, which cannot be had: a monitor's identity.
namespace Tobii.EyeX.Config
{
    using System;

    /// <summary>
    /// The instance id of a physical monitor. It converts to and from its string form, as the program's other
    /// generation passes both; two ids are equal when their strings are (ignoring case, as Windows does).
    /// </summary>
    public class PhysicalMonitorInstanceId : IEquatable<PhysicalMonitorInstanceId>
    {
        public PhysicalMonitorInstanceId(string instanceId)
        {
            if (instanceId == null)
            {
                throw new ArgumentNullException(nameof(instanceId));
            }

            InstanceId = instanceId;
        }

        public string InstanceId { get; }

        public static implicit operator PhysicalMonitorInstanceId(string instanceId)
        {
            return instanceId == null ? null : new PhysicalMonitorInstanceId(instanceId);
        }

        public static implicit operator string(PhysicalMonitorInstanceId id)
        {
            return id?.InstanceId;
        }

        public bool Equals(PhysicalMonitorInstanceId other)
        {
            return other != null && string.Equals(InstanceId, other.InstanceId, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PhysicalMonitorInstanceId);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(InstanceId);
        }

        public override string ToString()
        {
            return InstanceId;
        }
    }
}
