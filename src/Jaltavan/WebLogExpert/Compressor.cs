/*
 * Compresses and decompresses whole byte arrays in the gzip format, entirely in memory. Decompress
 * reverses Compress by reading the gzip stream in 64-byte chunks until it reports no more data.
 */
using System.Linq;
using System.IO;
using System.IO.Compression;

namespace Jaltavan.WebLogExpert
{
    public static class Compressor
    {
        // Compresses gzip

        public static byte[] Compress(byte[] data)
        {
            MemoryStream output = new MemoryStream();
            // leaveOpen is true so the MemoryStream stays usable, and closing the GZipStream
            // before ToArray flushes the final compressed block and gzip trailer into it.
            GZipStream gzip = new GZipStream(output, CompressionMode.Compress, true);
            gzip.Write(data, 0, data.Length);
            gzip.Close();
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            MemoryStream input = new MemoryStream();
            input.Write(data, 0, data.Length);
            input.Position = 0;
            GZipStream gzip = new GZipStream(input, CompressionMode.Decompress, true);

            MemoryStream output = new MemoryStream();

            byte[] buff = new byte[64];
            int read = -1;

            // Read returns 0 at the end of the stream, which ends the loop.
            read = gzip.Read(buff, 0, buff.Length);

            while (read > 0)
            {
                output.Write(buff, 0, read);
                read = gzip.Read(buff, 0, buff.Length);
            }

            gzip.Close();
            return output.ToArray();
        }
    }
}
