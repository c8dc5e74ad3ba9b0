using BigGustave;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using ZalsaRia.Core.Models;

namespace ZalsaRia.Tests;

/// <summary>
/// A temporary folder holding the PDFs a test makes with PdfPig's document builder.
/// </summary>
public sealed class TestFiles : IDisposable
{
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "zalsaria-tests-" + Guid.NewGuid().ToString("N"));

    public TestFiles() => System.IO.Directory.CreateDirectory(Directory);

    public string PathOf(string name) => Path.Combine(Directory, name);

    /// <summary>
    /// Writes an A4 document with one page per drawing action.
    /// </summary>
    public string Write(string name, params Action<PdfPageBuilder, PdfDocumentBuilder.AddedFont>[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var draw in pages) draw(builder.AddPage(PageSize.A4), font);
        var path = PathOf(name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// Lines of 12-point text from 72 points below the top, 20 points apart, 72 points from the
    /// left.
    /// </summary>
    public static Action<PdfPageBuilder, PdfDocumentBuilder.AddedFont> Lines(params string[] lines) => (page, font) =>
    {
        for (var index = 0; index < lines.Length; index++)
            page.AddText(lines[index], 12, new PdfPoint(72, 770 - index * 20), font);
    };

    /// <summary>
    /// A ruled table: one row of text per entry, cells 100 points wide and 24 high, the top rule at
    /// 700 points from the bottom.
    /// </summary>
    public static Action<PdfPageBuilder, PdfDocumentBuilder.AddedFont> Table(params string[][] rows) => (page, font) =>
    {
        var columns = rows.Max(row => row.Length);
        for (var row = 0; row <= rows.Length; row++)
            page.DrawLine(new PdfPoint(50, 700 - row * 24), new PdfPoint(50 + columns * 100, 700 - row * 24));
        for (var column = 0; column <= columns; column++)
            page.DrawLine(new PdfPoint(50 + column * 100, 700), new PdfPoint(50 + column * 100, 700 - rows.Length * 24));
        for (var row = 0; row < rows.Length; row++)
            for (var column = 0; column < rows[row].Length; column++)
                page.AddText(rows[row][column], 10, new PdfPoint(56 + column * 100, 684 - row * 24), font);
    };

    /// <summary>
    /// A PNG of the given size filled with one colour, decoded by PDFsharp and PDFium alike.
    /// </summary>
    public static byte[] SolidPng(int width, int height, byte red, byte green, byte blue, byte alpha = 255)
    {
        var pixels = new byte[width * height * 4];
        for (var offset = 0; offset < pixels.Length; offset += 4)
            (pixels[offset], pixels[offset + 1], pixels[offset + 2], pixels[offset + 3]) = (blue, green, red, alpha);
        return ZalsaRia.Core.PngEncoder.Encode(new RenderedPage(pixels, width, height, width * 4));
    }

    /// <summary>
    /// The colour of a rendered pixel laid on white, as PdfRenderService returns BGRA with alpha.
    /// </summary>
    public static (int Red, int Green, int Blue) PixelAt(RenderedPage page, double x, double y)
    {
        var offset = (int)(y * (page.Height - 1)) * page.Stride + (int)(x * (page.Width - 1)) * 4;
        int OnWhite(int channel) => (page.Pixels[offset + channel] * page.Pixels[offset + 3] + 255 * (255 - page.Pixels[offset + 3])) / 255;
        return (OnWhite(2), OnWhite(1), OnWhite(0));
    }

    public static Png DecodePng(byte[] png) => Png.Open(png);

    public void Dispose()
    {
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}
