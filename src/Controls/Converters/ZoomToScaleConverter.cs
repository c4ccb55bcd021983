/*
 * Converts a zoom in percent to a render scale factor, and a scale back to percent, so a zoom of
 * 150 becomes a scale of 1.5.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GifMake.Controls.Converters
{
    /// <summary>
    /// The zoom in percent (100 = actual size) as a scale factor, and back.
    /// </summary>
    [ValueConversion(typeof(double), typeof(double))]
    public class ZoomToScaleConverter : IValueConverter
    {
        public static ZoomToScaleConverter Instance { get; } = new ZoomToScaleConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a double, such as null, shows at actual size.
            return value is double zoom ? zoom / 100.0 : 1.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a double leaves the zoom unchanged.
            return value is double scale ? scale * 100.0 : Binding.DoNothing;
        }
    }
}
