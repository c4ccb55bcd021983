// Stand-in for the SkiaSharp.QrCode library (QR code image generation), which is not served here;
// it hands the work on to QRCoder.
using System;
using System.IO;
using QRCoder;

namespace SkiaSharp
{
    public enum SKEncodedImageFormat
    {
        Png
    }
}

namespace SkiaSharp.QrCode
{
    public enum ECCLevel
    {
        L,
        M,
        Q,
        H
    }
}

namespace SkiaSharp.QrCode.Image
{
    public struct Vector2Slim
    {
        public Vector2Slim(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }

        public int Y { get; }
    }

    public class QrCode
    {
        private readonly string _content;
        private readonly Vector2Slim _size;

        /// <summary>
        /// Only <see cref="SKEncodedImageFormat.Png"/> exists, so the image is always a PNG.
        /// </summary>
        public QrCode(string content, Vector2Slim size, SKEncodedImageFormat format)
        {
            _content = content;
            _size = size;
        }

        /// <summary>
        /// Writes the PNG at the stream's position. With <paramref name="resize"/> each module takes
        /// the most whole pixels that keep the image (quiet zone included) within the size; without
        /// it each module is one pixel.
        /// </summary>
        public void GenerateImage(Stream stream, bool resize, ECCLevel eccLevel)
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(_content, Enum.Parse<QRCodeGenerator.ECCLevel>(eccLevel.ToString()));
            var modules = data.ModuleMatrix.Count;
            var pixelsPerModule = resize ? Math.Max(1, Math.Min(_size.X, _size.Y) / modules) : 1;
            using var png = new PngByteQRCode(data);
            var bytes = png.GetGraphic(pixelsPerModule);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
