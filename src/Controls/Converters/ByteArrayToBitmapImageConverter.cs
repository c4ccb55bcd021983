/*
 * Turns a bound byte array into a WPF image by wrapping it in a MemoryStream and using it as a
 * BitmapImage's stream source.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GifMake.Controls.Converters
{
    [ValueConversion(typeof(byte[]), typeof(ImageSource))]
        public class ByteArrayToBitmapImageConverter : IValueConverter
    {
        /// <summary>
        /// One shared instance that XAML can reach through x:Static.
        /// </summary>
        public static ByteArrayToBitmapImageConverter Instance { get; } = new ByteArrayToBitmapImageConverter();

        public ImageSource ConvertByteArrayToBitMapImage(byte[] imageByteArray)
        {
            BitmapImage conversionImage = new BitmapImage();
            MemoryStream memStream = new MemoryStream(imageByteArray);

            // StreamSource has to be set between BeginInit and EndInit, because BitmapImage
            // rejects property changes after initialization.
            conversionImage.BeginInit();
            conversionImage.StreamSource = memStream;
            conversionImage.EndInit();

            return conversionImage;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value gives an empty BitmapImage instead of null.
            ImageSource image = new BitmapImage();
            if (value is not null)
            {
                image = ConvertByteArrayToBitMapImage(value as byte[]);
            }
            return image;
        }

        /// <summary>
        /// Works one way only, since converting back always returns null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => null;

    }


}
