/*
 * Decodes a PNG byte array into a flat row-major pixel buffer that Rgb reads one pixel at a time.
 * The constructor walks the chunks after the 8-byte signature, takes size and channel count from
 * IHDR, joins every IDAT payload, inflates it with ZLibStream and reverses each row's filter. It
 * assumes 8 bits per channel and no interlacing.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace WLEWebApp.Tests
{
    // The pixels of an 8-bit RGB or RGBA PNG, as the static chart stand-in writes them
    public class PngImage
    {
        public int Width { get; }
        public int Height { get; }
        private readonly byte[] m_Pixels;
        private readonly int m_Channels;

        public PngImage(byte[] png)
        {
            MemoryStream idat = new MemoryStream();
            for (int pos = 8; pos < png.Length;)
            {
                // A chunk is a big-endian length, a 4-byte type, the data and a 4-byte CRC, so the
                // next chunk starts length + 12 bytes on.
                int length = (png[pos] << 24) | (png[pos + 1] << 16) | (png[pos + 2] << 8) | png[pos + 3];
                string type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
                if (type == "IHDR")
                {
                    Width = (png[pos + 10] << 8) | png[pos + 11];
                    Height = (png[pos + 14] << 8) | png[pos + 15];
                    // Colour type 6 is RGBA; any other type is read as RGB.
                    m_Channels = png[pos + 17] == 6 ? 4 : 3;
                }
                else if (type == "IDAT")
                    idat.Write(png, pos + 8, length);
                pos += length + 12;
            }
            idat.Position = 0;
            MemoryStream raw = new MemoryStream();
            new ZLibStream(idat, CompressionMode.Decompress).CopyTo(raw);
            byte[] data = raw.ToArray();
            int stride = Width * m_Channels;
            m_Pixels = new byte[stride * Height];
            for (int y = 0; y < Height; y++)
            {
                // Each inflated row is one filter byte followed by stride bytes, hence stride + 1
                // per row.
                int filter = data[y * (stride + 1)];
                for (int x = 0; x < stride; x++)
                {
                    // a, b and c are the left, upper and upper-left bytes of the same channel, 0
                    // outside the image; the byte cast wraps the sum, so raw 10 plus predictor 250
                    // gives 4.
                    int a = x >= m_Channels ? m_Pixels[y * stride + x - m_Channels] : 0;
                    int b = y > 0 ? m_Pixels[(y - 1) * stride + x] : 0;
                    int c = x >= m_Channels && y > 0 ? m_Pixels[(y - 1) * stride + x - m_Channels] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int predictor = filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 };
                    m_Pixels[y * stride + x] = (byte)(data[y * (stride + 1) + 1 + x] + predictor);
                }
            }
        }

        public int Rgb(int x, int y)
        {
            int i = (y * Width + x) * m_Channels;
            return (m_Pixels[i] << 16) | (m_Pixels[i + 1] << 8) | m_Pixels[i + 2];
        }
    }
}
