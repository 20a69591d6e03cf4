/*
 * Defines two carriers of an upgrade outcome. FirmwareUpgradeResult pairs a result type with a
 * message and compares by value. FirmwareUpgradeEventArgs carries only the result type to
 * FirmwareUpgradeCompleted handlers. Equality on FirmwareUpgradeResult passes through three steps:
 * the == operator handles nulls, Equals(object) checks reference and exact type, and the protected
 * Equals compares both fields.
 */
using System;

namespace Tobii.EyeX.Configuration.FirmwareUpgrade
{
    public class FirmwareUpgradeResult
    {
        /// <summary>
        /// One shared instance with an Unknown type and an empty message, handed out by EmptyResult
        /// to every caller.
        /// </summary>
        private static readonly FirmwareUpgradeResult Empty = new FirmwareUpgradeResult(FirmwareUpgradeResultType.Unknown, string.Empty);

        public FirmwareUpgradeResult(FirmwareUpgradeResultType resultType, string message)
        {
            ResultType = resultType;
            Message = message;
        }

        public static FirmwareUpgradeResult EmptyResult
        {
            get { return Empty; }
        }

        public FirmwareUpgradeResultType ResultType { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// The casts to object keep the null checks from recursing into this operator. Two nulls
        /// are equal, and one null against a non-null is not.
        /// </summary>
        public static bool operator ==(FirmwareUpgradeResult result1, FirmwareUpgradeResult result2)
        {
            if (((object)result1) == null)
            {
                return ((object)result2) == null;
            }

            if (((object)result2) == null)
            {
                return false;
            }

            return result1.Equals(result2);
        }

        public static bool operator !=(FirmwareUpgradeResult result1, FirmwareUpgradeResult result2)
        {
            return !(result1 == result2);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Types must match exactly, so a subclass instance never equals a base instance even
            // when both fields match.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((FirmwareUpgradeResult)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The enum value is multiplied by 397 and then XORed with the message hash. For
                // example, a type whose value is 2 with a null message hashes to 794. unchecked
                // lets a large product wrap instead of throwing.
                return ((int)ResultType * 397) ^ (Message != null ? Message.GetHashCode() : 0);
            }
        }

        public override string ToString()
        {
            return ResultType + ": " + Message;
        }

        protected bool Equals(FirmwareUpgradeResult other)
        {
            // string.Equals treats two null messages as equal. other is not null-checked here;
            // both callers check it for null first.
            return ResultType == other.ResultType && string.Equals(Message, other.Message);
        }
    }

    public class FirmwareUpgradeEventArgs : EventArgs
    {
        public FirmwareUpgradeEventArgs(FirmwareUpgradeResultType resultType)
        {
            ResultType = resultType;
        }

        public FirmwareUpgradeResultType ResultType { get; set; }
    }
}
