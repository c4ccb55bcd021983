using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GifMake.ImageUtil
{
    public static class ImageMethods
    {
        /// <summary>
        /// Reads the pixel size from the file header without decoding the image.
        /// </summary>
        public static System.Drawing.Size SizeOf(string path)
        {
            SixLabors.ImageSharp.IImageInfo info = SixLabors.ImageSharp.Image.Identify(path);
            return new System.Drawing.Size(info.Width, info.Height);
        }

        /// <summary>
        /// Loads the whole file into memory, so the file is free to be overwritten afterwards.
        /// A size decodes the image at that pixel height.
        /// </summary>
        public static BitmapSource SourceFrom(string path, int? size = null)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            if (size.HasValue)
            {
                bitmap.DecodePixelHeight = size.Value;
            }

            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        public static BitmapSource CropFrom(string path, Int32Rect rect)
        {
            return new CroppedBitmap(SourceFrom(path), rect);
        }
    }
}
