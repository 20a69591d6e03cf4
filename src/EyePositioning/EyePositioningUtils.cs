namespace Tobii.EyeX.Configuration.EyePositioning
{
    using System;
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Helpers for drawing the eyes on the eye-positioning screen.
    /// </summary>
    public static class EyePositioningUtils
    {
        /// <summary>
        /// The colour of an eye: transparent when the eye is not seen; white at the default eye size, turning red as
        /// the size moves towards the small size (too far) or the big size (too close).
        /// </summary>
        public static Color EyeSizeToEyeColor(Point? eyePosition, int eyeSize)
        {
            if (!eyePosition.HasValue)
            {
                return Colors.Transparent;
            }

            const int defaultSize = EyesPositioningParametersCalculator.DefaultEyeSize;
            double deviation = eyeSize >= defaultSize
                ? (eyeSize - defaultSize) / (double)(EyesPositioningParametersCalculator.BigEyeSize - defaultSize)
                : (defaultSize - eyeSize) / (double)(defaultSize - EyesPositioningParametersCalculator.SmallEyeSize);
            var otherChannels = (byte)Math.Round(255 * (1 - Math.Min(1, deviation)));
            return Color.FromRgb(255, otherChannels, otherChannels);
        }
    }
}
