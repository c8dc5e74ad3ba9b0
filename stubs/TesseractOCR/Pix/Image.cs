// Stand-in for the TesseractOCR package's Pix.Image: holds the encoded image for Debian's
// `tesseract` program and reads its size from the PNG header.
using System.Buffers.Binary;

namespace TesseractOCR.Pix;

public sealed class Image : IDisposable
{
    private Image(byte[] data, int width, int height) => (Data, Width, Height) = (data, width, height);

    internal byte[] Data { get; }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Takes a PNG file's bytes; the width and height are read from its IHDR chunk.
    /// </summary>
    public static Image LoadFromMemory(byte[] data)
    {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(signature))
            throw new ArgumentException("The image is not a PNG file.", nameof(data));
        return new Image(data, BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
    }

    public void Dispose()
    {
    }
}
