using System.IO;

namespace GifMake.Util
{
    public static class StreamHelpers
    {
        /// <summary>
        /// Reads exactly count bytes from the stream's position; throws EndOfStreamException when
        /// fewer are left.
        /// </summary>
        public static byte[] ReadBytes(Stream stream, int count)
        {
            var buffer = new byte[count];
            stream.ReadExactly(buffer, 0, count);
            return buffer;
        }
    }
}
