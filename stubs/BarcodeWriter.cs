// Stand-in for ZXing.Windows.Compatibility.BarcodeWriter (its System.Drawing binding package is not
// served, and System.Drawing's Bitmap does not work on Linux). The bar encoding is ZXing.Net's own
// (BarcodeWriterPixelData); Write returns an image of this stub's own type whose Save writes a PNG.
using System.Drawing.Imaging;
using System.IO.Compression;
using ZXing;
using ZXing.Common;

namespace ZXing.Windows.Compatibility;

public class BarcodeWriter
{
    public BarcodeFormat Format { get; set; }
    public EncodingOptions Options { get; set; } = new();

    public BarcodeImage Write(string contents)
    {
        var pixels = new BarcodeWriterPixelData { Format = Format, Options = Options }.Write(contents);
        return new BarcodeImage(pixels.Width, pixels.Height, pixels.Pixels);
    }
}

/// <summary>A barcode as 32-bit BGRA pixels, as ZXing.Net renders it.</summary>
public sealed class BarcodeImage(int width, int height, byte[] bgra) : IDisposable
{
    public int Width { get; } = width;
    public int Height { get; } = height;

    /// <summary>Writes the image as an 8-bit greyscale PNG; any format other than PNG is refused.</summary>
    public void Save(Stream stream, ImageFormat format)
    {
        if (!format.Guid.Equals(ImageFormat.Png.Guid)) throw new NotSupportedException("PNG only");
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            for (int y = 0; y < Height; y++)
            {
                z.WriteByte(0); // filter: none
                for (int x = 0; x < Width; x++) z.WriteByte(bgra[(y * Width + x) * 4 + 1]);
            }
        stream.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, Width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), Height);
        header[8] = 8; // bit depth; colour type 0 (greyscale)
        WriteChunk(stream, "IHDR", header);
        WriteChunk(stream, "IDAT", raw.ToArray());
        WriteChunk(stream, "IEND", []);
    }

    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        var buf = new byte[data.Length + 12];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
        System.Text.Encoding.ASCII.GetBytes(type, 0, 4, buf, 4);
        data.CopyTo(buf, 8);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(8 + data.Length), Crc32(buf.AsSpan(4, 4 + data.Length)));
        s.Write(buf);
    }

    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }

    public void Dispose() { }
}
