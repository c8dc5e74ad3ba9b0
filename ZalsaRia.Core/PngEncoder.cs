using System.Buffers.Binary;
using System.IO.Compression;
using ZalsaRia.Core.Models;

namespace ZalsaRia.Core;

/// <summary>
/// Writes rendered pages as PNG files. Pixels are BGRA rows Stride bytes apart, with straight
/// alpha, as PdfRenderService returns them. Rotation turns the image clockwise by a multiple of 90
/// degrees.
/// </summary>
public static class PngEncoder
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(index =>
    {
        var value = (uint)index;
        for (var bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
        return value;
    }).ToArray();

    /// <summary>
    /// Keeps the alpha channel, so a transparent page background stays transparent.
    /// </summary>
    public static byte[] Encode(RenderedPage page, int rotation = 0) => Write(page, rotation, opaque: false);

    /// <summary>
    /// Lays the page on white and drops the alpha channel.
    /// </summary>
    public static byte[] EncodeOpaque(RenderedPage page, int rotation = 0) => Write(page, rotation, opaque: true);

    private static byte[] Write(RenderedPage page, int rotation, bool opaque)
    {
        var turns = ((rotation % 360 + 360) % 360) / 90;
        var width = turns % 2 == 0 ? page.Width : page.Height;
        var height = turns % 2 == 0 ? page.Height : page.Width;
        var channels = opaque ? 3 : 4;
        var raw = new byte[(width * channels + 1) * height];
        var offset = 0;
        for (var y = 0; y < height; y++)
        {
            // Each row starts with filter type 0 (none).
            raw[offset++] = 0;
            for (var x = 0; x < width; x++)
            {
                // The output pixel (x, y) is read from the source pixel that the clockwise turn
                // moves there.
                var (sourceX, sourceY) = turns switch
                {
                    1 => (y, page.Height - 1 - x),
                    2 => (page.Width - 1 - x, page.Height - 1 - y),
                    3 => (page.Width - 1 - y, x),
                    _ => (x, y)
                };
                var source = sourceY * page.Stride + sourceX * 4;
                var alpha = page.Pixels[source + 3];
                for (var channel = 2; channel >= 0; channel--)
                {
                    var value = page.Pixels[source + channel];
                    raw[offset++] = opaque ? (byte)((value * alpha + 255 * (255 - alpha) + 127) / 255) : value;
                }
                if (!opaque) raw[offset++] = alpha;
            }
        }

        using var output = new MemoryStream();
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        header[9] = (byte)(opaque ? 2 : 6);
        WriteChunk(output, "IHDR", header);
        using (var compressed = new MemoryStream())
        {
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true)) zlib.Write(raw);
            WriteChunk(output, "IDAT", compressed.ToArray());
        }
        WriteChunk(output, "IEND", []);
        return output.ToArray();
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        output.Write(number);
        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);
        var crc = 0xFFFFFFFFu;
        foreach (var part in new[] { typeBytes, data })
            foreach (var value in part) crc = CrcTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(number, crc ^ 0xFFFFFFFFu);
        output.Write(number);
    }
}
