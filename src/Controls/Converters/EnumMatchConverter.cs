using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GifMake.Controls.Converters
{
    /// <summary>
    /// Whether the value's name equals the parameter (a comma-separated list matches any of them),
    /// as a bool or as Visibility (Collapsed when not). Used for radio buttons over an enum and for
    /// showing a part only for one enum (or bool) value; a checked radio button writes its
    /// parameter back as the enum value.
    /// </summary>
    public class EnumMatchConverter : IValueConverter
    {
        public static EnumMatchConverter Instance { get; } = new EnumMatchConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string name = value?.ToString();
            bool match = name != null && parameter is string names && Array.Exists(names.Split(','), n => n.Trim() == name);

            if (targetType == typeof(Visibility))
                return match ? Visibility.Visible : Visibility.Collapsed;
            return match;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not true || parameter is not string name)
                return Binding.DoNothing;

            Type type = Nullable.GetUnderlyingType(targetType) ?? targetType;
            return type.IsEnum ? Enum.Parse(type, name) : Binding.DoNothing;
        }
    }
}
