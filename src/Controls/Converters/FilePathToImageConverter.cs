using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GifMake.Controls.Converters
{
    /// <summary>
    /// Loads a frame file fully into memory, so the file is not kept open (the editor rewrites frame
    /// files in place) and a rewritten file under the same path shows its new pixels. A number as
    /// parameter decodes at that pixel height, for thumbnails.
    /// </summary>
    [ValueConversion(typeof(string), typeof(BitmapImage))]
    public class FilePathToImageConverter : IValueConverter
    {
        public static FilePathToImageConverter Instance { get; } = new FilePathToImageConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not string path || !File.Exists(path))
                return null;

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.UriSource = new Uri(path);
                if (int.TryParse(parameter as string, out int height))
                    image.DecodePixelHeight = height;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
