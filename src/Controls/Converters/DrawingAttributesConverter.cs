using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Media;

namespace GifMake.Controls.Converters
{
    /// <summary>
    /// Builds the pen of an InkCanvas from its parts (DrawingAttributes is not a DependencyObject,
    /// so its members cannot be bound one by one): colour, width, height, tip, highlighter, fit to
    /// curve, in that order.
    /// </summary>
    public class DrawingAttributesConverter : IMultiValueConverter
    {
        public static DrawingAttributesConverter Instance { get; } = new DrawingAttributesConverter();

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var attributes = new DrawingAttributes();
            if (values[0] is Color color) attributes.Color = color;
            if (values[1] is int width && width > 0) attributes.Width = width;
            if (values[2] is int height && height > 0) attributes.Height = height;
            if (values[3] is StylusTip tip) attributes.StylusTip = tip;
            if (values[4] is bool highlighter) attributes.IsHighlighter = highlighter;
            if (values[5] is bool fitToCurve) attributes.FitToCurve = fitToCurve;
            return attributes;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => null;
    }
}
