namespace Tobii.EyeX.Configuration.Common.Extensions
{
    /// <summary>
    ///     Conversions between number types.
    /// </summary>
    public static class ConversionExtensions
    {
        /// <summary>
        ///     The nearest single-precision value.
        /// </summary>
        public static float ToSingle(this double value)
        {
            return (float)value;
        }
    }
}
