// Stand-in for System.Drawing's Bitmap, which does not run on Linux under .NET 8: a blank
// (white) image of a given size that saves itself as a real PNG. Only the members the plug-in and
// the AutoCAD stand-in call.
using System.IO.Compression;
using System.Drawing.Imaging;

namespace System.Drawing
{
    public sealed class Bitmap : IDisposable
    {
        public Bitmap(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("A bitmap needs a positive size.");
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public void Save(Stream stream, ImageFormat format)
        {
            // Any other format throws here, whereas System.Drawing's Bitmap also saves BMP, JPEG,
            // GIF and more.
            if (format != ImageFormat.Png) throw new NotSupportedException("Only PNG is written.");
            stream.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, Width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
            header[8] = 8; // bit depth
            header[9] = 2; // RGB
            WriteChunk(stream, "IHDR", header);
            using var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + Width * 3];
                Array.Fill(row, (byte)255, 1, Width * 3);
                for (var y = 0; y < Height; y++) zlib.Write(row);
            }
            WriteChunk(stream, "IDAT", pixels.ToArray());
            WriteChunk(stream, "IEND", []);
        }

        /// <summary>
        /// This frees nothing, whereas System.Drawing's Bitmap releases its native GDI+ image on
        /// Dispose.
        /// </summary>
        public void Dispose() { }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, body);
            data.CopyTo(body, 4);
            var crc = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(body));
            stream.Write(length);
            stream.Write(body);
            stream.Write(crc);
        }

        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var value in data)
            {
                crc ^= value;
                for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return ~crc;
        }
    }
}

namespace System.Drawing.Imaging
{
    public sealed class ImageFormat
    {
        private ImageFormat() { }

        /// <summary>
        /// Only Png exists here, whereas System.Drawing's ImageFormat also has Bmp, Jpeg, Gif and
        /// others.
        /// </summary>
        public static ImageFormat Png { get; } = new();
    }
}
