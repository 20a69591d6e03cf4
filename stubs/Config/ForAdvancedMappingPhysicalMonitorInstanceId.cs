// Stand-in for the device maker's configuration library (namespace P.Config), which cannot be had.
namespace Tobii.EyeX.Config
{
    using System;

    /// <summary>
    ///     The instance id of a physical monitor, as the system names it. Two ids are equal when
    ///     their text is; the program's display classes take the text, so the id converts to and
    ///     from it (null stays null).
    /// </summary>
    public class PhysicalMonitorInstanceId : IEquatable<PhysicalMonitorInstanceId>
    {
        public PhysicalMonitorInstanceId(string instanceId)
        {
            if (instanceId == null)
            {
                throw new ArgumentNullException("instanceId");
            }

            InstanceId = instanceId;
        }

        public string InstanceId { get; }

        public static implicit operator string(PhysicalMonitorInstanceId id)
        {
            return id == null ? null : id.InstanceId;
        }

        public static implicit operator PhysicalMonitorInstanceId(string instanceId)
        {
            return instanceId == null ? null : new PhysicalMonitorInstanceId(instanceId);
        }

        public bool Equals(PhysicalMonitorInstanceId other)
        {
            return !ReferenceEquals(other, null) && string.Equals(InstanceId, other.InstanceId, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PhysicalMonitorInstanceId);
        }

        public override int GetHashCode()
        {
            return InstanceId.GetHashCode();
        }

        public override string ToString()
        {
            return InstanceId;
        }
    }
}
