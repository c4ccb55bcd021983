using System.Collections.Generic;
using System.IO;
using System.Threading;
using GifMake.Model;
using GifMake.Util;
using Xunit;

namespace GifMake.Tests
{
    public class ModelTests
    {
        [Fact]
        public void ReadBytesCopiesTheImageOutOfTheStream()
        {
            using var stream = new MemoryStream(new byte[] { 137, 80, 78, 71 });

            Assert.Equal(new byte[] { 137, 80, 78, 71 }, StreamHelpers.ReadBytes(stream, (int)stream.Length));
        }

        [Fact]
        public void ReadBytesThrowsWhenTheStreamIsShort()
        {
            using var stream = new MemoryStream(new byte[] { 1, 2 });

            Assert.Throws<EndOfStreamException>(() => StreamHelpers.ReadBytes(stream, 3));
        }

        /// <summary>
        /// Timer frames get the time since the previous frame; snapshots their fixed delay; a
        /// frame after Stop the timer's period.
        /// </summary>
        [Fact]
        public void FrameRateTimesEachFrameFromThePreviousOne()
        {
            FrameRate.Start(66);
            Thread.Sleep(60);

            int first = FrameRate.GetMilliseconds(null);
            int second = FrameRate.GetMilliseconds(null);
            Assert.InRange(first, 60, 5000);
            Assert.InRange(second, 0, first - 1);
            Assert.Equal(1000, FrameRate.GetMilliseconds(1000));

            FrameRate.Stop();
            Assert.Equal(66, FrameRate.GetMilliseconds(null));
        }

        /// <summary>
        /// The crop fields change the region in place; the box, size text and preview follow
        /// what it tells.
        /// </summary>
        [Fact]
        public void TypedCropEdgeTellsItselfThenTheSizeItChanges()
        {
            var region = new SelectRegin { Left = 10, Top = 5, Right = 50, Bottom = 25 };
            var told = new List<string>();
            region.PropertyChanged += (s, e) => told.Add(e.PropertyName);

            region.Right = 70;
            region.Top = 0;
            region.Top = 0;

            Assert.Equal(new[] { "Right", "Width", "Top", "Height" }, told);
            Assert.Equal(60, region.Width);
            Assert.Equal(25, region.Height);
        }
    }
}
