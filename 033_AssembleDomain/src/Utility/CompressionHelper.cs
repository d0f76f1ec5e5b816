/*
 * Wraps GZip compression and decompression of byte arrays in memory, and reads small
 * variable-length numbers from a byte buffer with a caller-held offset. The offset is passed by
 * reference, so repeated calls walk a buffer value by value.
 */
using System.IO;
using System.IO.Compression;

namespace Assemble.Domain.Utility
{
    /// <summary>
    /// GZip compression of byte payloads (geometry streams).
    /// </summary>
    public static class CompressionHelper
    {
        public static byte[] Compress(byte[] bytes)
        {
            using (var output = new MemoryStream())
            {
                // The GZip stream must be disposed before ToArray so that its final block and
                // footer are written into the output.
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        public static byte[] Decompress(byte[] bytes)
        {
            using (var input = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                input.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Reads one UTF-8 style variable-length value (1 to 3 bytes) and advances the offset.
        /// </summary>
        public static ushort DecodeUtf8ToUShort(this byte[] bytes, ref int offset)
        {
            // A lead byte below 0x80 is the value itself; a byte below 0xE0 keeps 5 bits and takes
            // 6 from one more byte. For example, C3 A9 gives (0x03 << 6) | 0x29 = 0xE9, which is
            // 233.
            int b = bytes[offset++];
            if (b < 0x80)
                return (ushort)b;
            if (b < 0xE0)
                return (ushort)(((b & 0x1F) << 6) | (bytes[offset++] & 0x3F));
            // A lead byte from 0xE0 upward keeps 4 bits and takes 6 from each of the next two
            // bytes, giving up to 16 bits, which fit the ushort.
            var value = ((b & 0x0F) << 12) | ((bytes[offset++] & 0x3F) << 6);
            return (ushort)(value | (bytes[offset++] & 0x3F));
        }
    }
}
