using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GifMake.Util;
using ImageMagick;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Quantization;

namespace GifMake.ImageUtil
{
    /// <summary>
    /// Turns frame files (PNG) and their delays in milliseconds into the saved file. Free of WPF.
    /// </summary>
    public static class FrameEncoder
    {
        /// <summary>
        /// Writes an animated GIF. A repeat count of 0 loops forever and -1 plays once. Delays are
        /// rounded to hundredths of a second, and a frame of another size is fitted to the first.
        /// </summary>
        public static void Gif(IList<string> paths, IList<int> delays, string output, int repeatCount, int maxColors,
            GifEncoderType type, bool globalColorTable, Action<int> progress, CancellationToken token)
        {
            using Image<Rgba32> gif = Image.Load<Rgba32>(paths[0]);
            gif.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay = (delays[0] + 5) / 10;
            progress(1);

            for (int i = 1; i < paths.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                using Image<Rgba32> frame = Image.Load<Rgba32>(paths[i]);
                if (frame.Size() != gif.Size())
                {
                    frame.Mutate(c => c.Resize(gif.Width, gif.Height));
                }
                gif.Frames.AddFrame(frame.Frames.RootFrame).Metadata.GetGifMetadata().FrameDelay = (delays[i] + 5) / 10;
                progress(i + 1);
            }

            // Without the loop extension (a count of 1) the animation plays once.
            gif.Metadata.GetGifMetadata().RepeatCount = (ushort)(repeatCount < 0 ? 1 : repeatCount);

            var options = new QuantizerOptions { MaxColors = maxColors };
            var encoder = new GifEncoder
            {
                ColorTableMode = globalColorTable ? GifColorTableMode.Global : GifColorTableMode.Local,
                Quantizer = type switch
                {
                    GifEncoderType.Legacy => new WuQuantizer(options),
                    GifEncoderType.PaintNet => new WebSafePaletteQuantizer(options),
                    _ => new OctreeQuantizer(options)
                }
            };
            gif.Save(output, encoder);
        }

        /// <summary>
        /// Writes a layered Photoshop file: the first frame as the flat picture, then one layer a
        /// frame in frame order, run-length compressed only when asked.
        /// </summary>
        public static void Psd(IList<string> paths, string output, bool compress, Action<int> progress, CancellationToken token)
        {
            using var layers = new MagickImageCollection();
            for (int i = 0; i < paths.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var layer = new MagickImage(paths[i]);
                layer.Label = "Frame " + i;
                layer.Settings.Compression = compress ? CompressionMethod.RLE : CompressionMethod.NoCompression;
                layers.Add(layer);
                progress(i + 1);
            }

            layers.Insert(0, layers[0].Clone());
            layers.Write(output, MagickFormat.Psd);
        }

        /// <summary>
        /// Copies the frames into the folder with the mark drawn in their lower right corner and
        /// returns the copies' paths.
        /// </summary>
        public static List<string> Stamp(IList<string> paths, string markPath, string folder)
        {
            Directory.CreateDirectory(folder);
            using Image<Rgba32> mark = Image.Load<Rgba32>(markPath);
            var stamped = new List<string>();

            foreach (string path in paths)
            {
                using Image<Rgba32> frame = Image.Load<Rgba32>(path);
                var location = new Point(Math.Max(0, frame.Width - mark.Width - 5), Math.Max(0, frame.Height - mark.Height - 5));
                frame.Mutate(c => c.DrawImage(mark, location, 1f));

                string target = Path.Combine(folder, stamped.Count + ".png");
                frame.SaveAsPng(target);
                stamped.Add(target);
            }

            return stamped;
        }

        /// <summary>
        /// Writes the list that ffmpeg's concat demuxer reads. The last file is named twice, as
        /// the demuxer only honours a duration followed by another file.
        /// </summary>
        public static void WriteConcatList(IList<string> paths, IList<int> delays, string listPath)
        {
            IEnumerable<string> lines = paths.SelectMany((path, i) => new[]
            {
                $"file '{path.Replace("'", "'\\''")}'",
                FormattableString.Invariant($"duration {delays[i] / 1000.0}")
            });
            File.WriteAllLines(listPath, lines.Append($"file '{paths[^1].Replace("'", "'\\''")}'"));
        }

        /// <summary>
        /// Runs ffmpeg with the arguments and waits for it; a failed run throws with its output.
        /// Without a path set, ffmpeg is looked up on the PATH.
        /// </summary>
        public static void Ffmpeg(string ffmpegPath, string arguments, CancellationToken token)
        {
            var info = new ProcessStartInfo(string.IsNullOrWhiteSpace(ffmpegPath) ? "ffmpeg" : ffmpegPath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            Process started;
            try
            {
                started = Process.Start(info);
            }
            catch (Win32Exception)
            {
                throw new FileNotFoundException("未找到 FFmpeg，请在设置中指定 FFmpeg 的位置。", info.FileName);
            }
            using Process process = started;
            using (token.Register(() => process.Kill()))
            {
                string output = process.StandardError.ReadToEnd();
                process.WaitForExit();
                token.ThrowIfCancellationRequested();

                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("FFmpeg 编码失败：" + output);
                }
            }
        }
    }
}
