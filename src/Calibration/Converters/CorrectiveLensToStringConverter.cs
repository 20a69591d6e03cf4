/*
 * A WPF value converter that turns a CorrectiveLens value into its display text through the
 * ToDisplayString extension. It is meant for one-way bindings only.
 */
namespace Tobii.EyeX.Configuration.Calibration.Converters
{
    using System;
    using System.Windows.Data;
    using System.Globalization;

    using Extensions;

    [ValueConversion(typeof(CorrectiveLens), typeof(string))]
    public class CorrectiveLensToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any value that is not a CorrectiveLens gives an empty string instead of an
            // exception, so the bound text shows blank.
            if (!(value is CorrectiveLens))
            {
                return string.Empty;
            }

            return ((CorrectiveLens)value).ToDisplayString();
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("Not implemented");
        }
    }

}
