/*
 * Tests for FrameEncoder: it builds GIF and PSD files from PNG frames, stamps a watermark onto
 * copies of frames, writes a concat list and starts an external FFmpeg. xUnit creates a new
 * instance of the class for each test, so each test gets its own temporary folder, and Dispose
 * deletes that folder with everything in it. The frames are solid-colour 40×30 images, so sampling
 * a single pixel is enough to tell which frame, or which colour, ended up where.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GifMake.ImageUtil;
using GifMake.Util;
using ImageMagick;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace GifMake.Tests
{
    public class EncoderTests : IDisposable
    {
        /// <summary>
        /// The Guid gives every test instance its own folder, so tests running in parallel never
        /// share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "gifmake-encoder-" + Guid.NewGuid());

        public EncoderTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        private List<string> WriteFrames(params Rgba32[] colors)
        {
            // The frames are named "frame 0.png", "frame 1.png" and so on, in the order the
            // colours are given, and each one is 40×30.
            return colors.Select((color, i) => WriteImage($"frame {i}.png", 40, 30, color)).ToList();
        }

        private string WriteImage(string name, int width, int height, Rgba32 color)
        {
            string path = Path.Combine(_folder, name);
            using var image = new Image<Rgba32>(width, height, color);
            image.SaveAsPng(path);
            return path;
        }

        [Fact]
        public void GifHoldsEveryFrameWithItsRoundedDelayAndLoopsForever()
        {
            List<string> frames = WriteFrames(new Rgba32(255, 0, 0), new Rgba32(0, 255, 0), new Rgba32(0, 0, 255));
            string output = Path.Combine(_folder, "out.gif");
            var progress = new List<int>();

            // GIF delays are stored in hundredths of a second, so 104, 66 and 9 ms round to 10, 7
            // and 1 as asserted below. Passing 0 in the loop position gives a repeat count of 0,
            // which GIF reads as looping forever. The progress callback receives 1, 2 and 3, one
            // call per frame.
            FrameEncoder.Gif(frames, new[] { 104, 66, 9 }, output, 0, 256, GifEncoderType.GifMake, false, progress.Add, CancellationToken.None);

            using Image<Rgba32> gif = Image.Load<Rgba32>(output);
            Assert.Equal(3, gif.Frames.Count);
            Assert.Equal(new[] { 10, 7, 1 }, gif.Frames.Select((ImageFrame<Rgba32> f) => f.Metadata.GetGifMetadata().FrameDelay));
            Assert.Equal(0, gif.Metadata.GetGifMetadata().RepeatCount);
            // (20, 15) is the centre of the 40×30 frame, and the second frame must still be pure
            // green there.
            Assert.Equal(new Rgba32(0, 255, 0), gif.Frames[1][20, 15]);
            Assert.Equal(new[] { 1, 2, 3 }, progress);
        }

        [Fact]
        public void GifFitsAFrameOfAnotherSizeToTheFirst()
        {
            List<string> frames = WriteFrames(new Rgba32(255, 0, 0));
            string other = WriteImage("other.png", 80, 20, new Rgba32(0, 0, 255));
            string output = Path.Combine(_folder, "mixed.gif");

            FrameEncoder.Gif(new[] { frames[0], other }, new[] { 100, 100 }, output, 0, 256, GifEncoderType.GifMake, false, _ => { }, CancellationToken.None);

            using Image<Rgba32> gif = Image.Load<Rgba32>(output);
            Assert.Equal(2, gif.Frames.Count);
            // The GIF keeps the first frame's 40×30 size even though the second frame is 80×20,
            // yet the second frame's centre is still blue.
            Assert.Equal(new Size(40, 30), gif.Size());
            Assert.Equal(new Rgba32(0, 0, 255), gif.Frames[1][20, 15]);
        }

        [Fact]
        public void PsdHoldsALayerForEachFrameInOrder()
        {
            List<string> frames = WriteFrames(new Rgba32(255, 0, 0), new Rgba32(0, 255, 0), new Rgba32(0, 0, 255));
            string output = Path.Combine(_folder, "out.psd");
            var progress = new List<int>();

            FrameEncoder.Psd(frames, output, false, progress.Add, CancellationToken.None);

            using var psd = new MagickImageCollection(output);
            // ImageMagick reads a PSD as the merged image followed by one image per layer, which
            // is why one is added to the count and the layer checks Skip(1).
            Assert.Equal(1 + frames.Count, psd.Count);
            Assert.Equal(new[] { "Frame 0", "Frame 1", "Frame 2" }, psd.Skip(1).Select(layer => layer.Label));
            // The first channel at the centre reads 255 only for the layer made from the red
            // frame, which shows the layers keep frame order.
            Assert.Equal(new[] { 255, 0, 0 }, psd.Skip(1).Select(layer => (int)layer.GetPixels().GetPixel(20, 15).GetChannel(0)));
            Assert.Equal(CompressionMethod.NoCompression, psd[1].Compression);
            Assert.Equal(new[] { 1, 2, 3 }, progress);
        }

        [Fact]
        public void GifWithoutLoopPlaysOnce()
        {
            List<string> frames = WriteFrames(new Rgba32(255, 0, 0), new Rgba32(0, 0, 255));
            string output = Path.Combine(_folder, "once.gif");

            // With -1 in the loop position, the Legacy encoder and the true flag, the GIF must
            // play once rather than loop.
            FrameEncoder.Gif(frames, new[] { 100, 100 }, output, -1, 256, GifEncoderType.Legacy, true, _ => { }, CancellationToken.None);

            using Image<Rgba32> gif = Image.Load<Rgba32>(output);
            Assert.Equal(1, gif.Metadata.GetGifMetadata().RepeatCount);
        }

        [Fact]
        public void CanceledGifWritesNothing()
        {
            List<string> frames = WriteFrames(new Rgba32(255, 0, 0), new Rgba32(0, 0, 255));
            string output = Path.Combine(_folder, "canceled.gif");

            // The token is canceled before the call, so the encoder has to throw and must not
            // leave a partial file behind.
            Assert.Throws<OperationCanceledException>(() => FrameEncoder.Gif(frames, new[] { 100, 100 }, output, 0, 256,
                GifEncoderType.GifMake, false, _ => { }, new CancellationToken(true)));
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void WatermarkIsDrawnOnCopiesInTheLowerRightCorner()
        {
            List<string> frames = WriteFrames(new Rgba32(255, 255, 255));
            string mark = WriteImage("mark.png", 10, 5, new Rgba32(0, 0, 0));

            List<string> stamped = FrameEncoder.Stamp(frames, mark, Path.Combine(_folder, "stamped"));

            using Image<Rgba32> copy = Image.Load<Rgba32>(stamped[0]);
            // The mark is 10×5 and black. (34, 24) lies inside it when the mark is drawn 5 pixels
            // in from the right and bottom edges, while the opposite corner (0, 0) stays white.
            Assert.Equal(new Rgba32(0, 0, 0), copy[40 - 5 - 1, 30 - 5 - 1]);
            Assert.Equal(new Rgba32(255, 255, 255), copy[0, 0]);
            using Image<Rgba32> original = Image.Load<Rgba32>(frames[0]);
            // Stamp writes copies into the "stamped" folder, so the source frame must keep its
            // white pixel.
            Assert.Equal(new Rgba32(255, 255, 255), original[40 - 5 - 1, 30 - 5 - 1]);
        }

        [Fact]
        public void ConcatListGivesEachFrameItsDurationAndRepeatsTheLast()
        {
            string list = Path.Combine(_folder, "list.txt");

            FrameEncoder.WriteConcatList(new[] { "/f/a.png", "/f/it's.png" }, new[] { 100, 250 }, list);

            // Durations are written in seconds, so 100 ms becomes 0.1. A single quote inside a
            // path is written as '\'' within the quoted name. The last file is listed a second
            // time because FFmpeg's concat demuxer only applies the last duration when another
            // entry follows it.
            Assert.Equal(new[] { "file '/f/a.png'", "duration 0.1", "file '/f/it'\\''s.png'", "duration 0.25", "file '/f/it'\\''s.png'" },
                File.ReadAllLines(list));
        }

        [Fact]
        public void MissingFfmpegFailsWithAMessage()
        {
            // No ffmpeg.exe exists in the fresh temp folder, so the call has to fail with a
            // FileNotFoundException whose message names FFmpeg.
            var ex = Assert.Throws<FileNotFoundException>(() => FrameEncoder.Ffmpeg(Path.Combine(_folder, "ffmpeg.exe"), "-version", CancellationToken.None));
            Assert.Contains("FFmpeg", ex.Message);
        }
    }
}
