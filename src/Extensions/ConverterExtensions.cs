using Tobii.EyeX.Common.Mathematics;
using Tobii.EyeX.Configuration.Common.Extensions;
using Tobii.StreamEngine;

namespace Tobii.EyeX.Configuration.Extensions
{
    /// <summary>
    /// Helper methods to ease conversion between our classes and other external libraries.
    /// It would be much neater to make the library classes inherit from our classes, such as TobiiVector2 and Vector2, but they're both sealed :-/
    /// </summary>
    public static class ConverterExtensions
    {
        #region TobiiVector2 -> Vector2

        /// <summary>
        /// Narrows each component to float; the Vector2 components go through ToSingle, so
        /// precision beyond single is lost.
        /// </summary>
        public static TobiiVector2 ToTobiiVector2(this Vector2 vector2)
        {
            return new TobiiVector2 { x = vector2.X.ToSingle(), y = vector2.Y.ToSingle() };
        }

        /// <summary>
        /// Drops the Z component; only X and Y are carried over.
        /// </summary>
        public static TobiiVector2 ToTobiiVector2(this Vector3 vector3)
        {
            return new TobiiVector2 { x = vector3.X.ToSingle(), y = vector3.Y.ToSingle() };
        }

        public static TobiiVector3 ToTobiiVector3(this Vector3 vector3)
        {
            return new TobiiVector3 { x = vector3.X.ToSingle(), y = vector3.Y.ToSingle(), z = vector3.Z.ToSingle() };
        }

        /// <summary>
        /// Widens float components back into Vector2, so a round trip keeps the single-precision
        /// values, not the originals.
        /// </summary>
        public static Vector2 ToVector2(this TobiiVector2 vector2)
        {
            return new Vector2(vector2.x, vector2.y);
        }

        /// <summary>
        /// Drops Z, matching the Vector3 to TobiiVector2 direction.
        /// </summary>
        public static Vector2 ToVector2(this TobiiVector3 vector3)
        {
            return new Vector2(vector3.x, vector3.y);
        }
        #endregion
    }
}
