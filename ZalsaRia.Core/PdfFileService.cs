using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;
using ZalsaRia.Core.Models;
using PdfDocument = UglyToad.PdfPig.PdfDocument;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace ZalsaRia.Core;

/// <summary>
/// Reads page counts and stored text edits from PDF files and writes session pages to new ones.
/// </summary>
public sealed class PdfFileService
{
    /// <summary>
    /// The page entry that holds a page's text edits as JSON.
    /// </summary>
    private const string TextEditsKey = "/ZalsaRiaTextEdits";

    static PdfFileService()
    {
        // Text watermarks use the Windows fonts; where those are absent, PDFsharp's own fallback
        // fonts.
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        GlobalFontSettings.FallbackFontResolver ??= new PdfSharp.Snippets.Font.FailsafeFontResolver();
    }

    /// <summary>
    /// Throws PdfDocumentEncryptedException when the password is missing or wrong.
    /// </summary>
    public int GetPageCount(string path, string? password)
    {
        using var document = string.IsNullOrEmpty(password)
            ? PdfDocument.Open(path)
            : PdfDocument.Open(path, new ParsingOptions { Password = password });
        return document.NumberOfPages;
    }

    /// <summary>
    /// Asks the provider for a password only when the file needs one, and again while the given
    /// one is wrong. A null answer cancels the open with OperationCanceledException.
    /// </summary>
    public PdfOpenedDocument GetPageCount(string path, Func<string?> passwordProvider)
    {
        string? password = null;
        while (true)
        {
            try
            {
                return new PdfOpenedDocument(GetPageCount(path, password), password);
            }
            catch (PdfDocumentEncryptedException)
            {
                password = passwordProvider() ?? throw new OperationCanceledException("Opening the document was cancelled.");
            }
        }
    }

    /// <summary>
    /// One entry per page with the text edits stored by SavePages, all committed; a page without
    /// edits has null.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<PdfTextEdit>?> ReadTextEdits(string path, string? password = null)
    {
        using var document = OpenForImport(path, password);
        return document.Pages
            .Cast<PdfPage>()
            .Select(IReadOnlyList<PdfTextEdit>? (page) => page.Elements.GetDictionary(TextEditsKey)?.Stream?.UnfilteredValue is { } json
                ? JsonSerializer.Deserialize<PdfTextEdit[]>(json)
                : null)
            .ToArray();
    }

    /// <summary>
    /// Writes the pages, in the given order and each turned by its Rotation, into one PDF. Text
    /// edits not yet committed are drawn over the original content, which stays, and every edit is
    /// stored for ReadTextEdits; a watermarked page is flattened to one raster image. A password
    /// encrypts the file with AES-256 (PDF 2.0); without one the file is plain. The file is
    /// written beside the destination and moved over it, so a source may be the destination.
    /// </summary>
    public void SavePages(IReadOnlyList<PageReference> pages, string path, string? password = null)
    {
        var destination = Path.GetFullPath(path);
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        var sources = new Dictionary<(string Path, string? Password), SharpDocument>();
        try
        {
            try
            {
                using var output = new SharpDocument();
                foreach (var reference in pages)
                {
                    var key = (Path: Path.GetFullPath(reference.SourcePath), Password: reference.SourcePassword);
                    if (!sources.TryGetValue(key, out var source))
                        sources[key] = source = OpenForImport(key.Path, key.Password);
                    var sourcePage = source.Pages[reference.SourcePageIndex];
                    var page = reference.Watermark is null
                        ? AddDrawnPage(output, sourcePage, reference)
                        : AddFlattenedPage(output, sourcePage, reference);
                    page.Rotate = (page.Rotate + reference.Rotation) % 360;
                    page.Elements.Remove(TextEditsKey);
                    if (reference.TextEdits is { Count: > 0 } edits)
                    {
                        var stored = new PdfDictionary(output);
                        stored.CreateStream(JsonSerializer.SerializeToUtf8Bytes(edits.Select(edit => edit with { IsCommitted = true })));
                        output.Internals.AddObject(stored);
                        page.Elements[TextEditsKey] = stored.Reference;
                    }
                }

                if (!string.IsNullOrEmpty(password))
                {
                    output.SecuritySettings.UserPassword = password;
                    output.SecuritySettings.OwnerPassword = password;
                    output.SecurityHandler.SetEncryptionToV5();
                }
                output.Save(temporary);
            }
            finally
            {
                // The sources are closed before the move, so the destination may be one of them.
                foreach (var source in sources.Values) source.Dispose();
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Adds the source page and draws its pending text edits and its watermark on it, in the frame
    /// of the page as displayed, turned by its own /Rotate.
    /// </summary>
    private static PdfPage AddDrawnPage(SharpDocument document, PdfPage source, PageReference reference)
    {
        var page = document.AddPage(source);
        var pending = reference.TextEdits?.Where(edit => !edit.IsCommitted).ToArray() ?? [];
        if (pending.Length == 0 && reference.Watermark is null) return page;

        var (width, height) = DisplaySize(page);
        using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
        // XGraphics draws on the unturned page; this maps the displayed frame onto it.
        graphics.MultiplyTransform(((page.Rotate % 360 + 360) % 360) switch
        {
            90 => new XMatrix(0, -1, 1, 0, 0, page.Height.Point),
            180 => new XMatrix(-1, 0, 0, -1, page.Width.Point, page.Height.Point),
            270 => new XMatrix(0, 1, -1, 0, page.Width.Point, 0),
            _ => XMatrix.Identity
        });
        foreach (var edit in pending)
        {
            // The erase box falls back to the edit's own box where its size is 0.
            var eraseX = edit.EraseWidth > 0 ? edit.EraseX : edit.X;
            var eraseY = edit.EraseHeight > 0 ? edit.EraseY : edit.Y;
            var eraseWidth = edit.EraseWidth > 0 ? edit.EraseWidth : edit.Width;
            var eraseHeight = edit.EraseHeight > 0 ? edit.EraseHeight : edit.Height;
            graphics.DrawRectangle(new XSolidBrush(XColor.FromArgb(edit.BackgroundRed, edit.BackgroundGreen, edit.BackgroundBlue)),
                eraseX * width, eraseY * height, eraseWidth * width, eraseHeight * height);
            // Offsets are in page units; the box is in fractions of the page.
            if (edit.PngData.Length > 0)
                graphics.DrawImage(XImage.FromStream(new MemoryStream(edit.PngData)),
                    edit.X * width + edit.OffsetX, edit.Y * height + edit.OffsetY, edit.Width * width, edit.Height * height);
        }
        if (reference.Watermark is { } watermark) DrawWatermark(graphics, watermark, width, height);
        return page;
    }

    /// <summary>
    /// Draws the page with its edits and watermark on a scratch page, renders that, and adds the
    /// rendering as the only content of a new page of the displayed size.
    /// </summary>
    private static PdfPage AddFlattenedPage(SharpDocument document, PdfPage source, PageReference reference)
    {
        var scratch = Path.Combine(Path.GetTempPath(), $"ZalsaRia-flatten-{Guid.NewGuid():N}.pdf");
        try
        {
            double width, height;
            using (var composed = new SharpDocument())
            {
                (width, height) = DisplaySize(AddDrawnPage(composed, source, reference));
                composed.Save(scratch);
            }
            // About 144 pixels per inch.
            var rendered = new PdfRenderService().Render(new PageReference(scratch, 0), Math.Clamp((int)Math.Round(width * 2), 32, 6000));
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawImage(XImage.FromStream(new MemoryStream(PngEncoder.EncodeOpaque(rendered))), 0, 0, width, height);
            return page;
        }
        finally
        {
            if (File.Exists(scratch)) File.Delete(scratch);
        }
    }

    /// <summary>
    /// Centres the watermark in its cell of the 3x3 grid, turned clockwise by its Rotation, or on
    /// the page centre along the diagonal from bottom left to top right.
    /// </summary>
    private static void DrawWatermark(XGraphics graphics, TextWatermark watermark, double width, double height)
    {
        var cell = (int)watermark.Position;
        var diagonal = watermark.Position == WatermarkPosition.Diagonal;
        var centre = diagonal
            ? new XPoint(width / 2, height / 2)
            : new XPoint((cell % 3 + 0.5) * width / 3, (cell / 3 + 0.5) * height / 3);
        var state = graphics.Save();
        graphics.RotateAtTransform(diagonal ? -Math.Atan2(height, width) * 180 / Math.PI : watermark.Rotation, centre);
        if (watermark.PngData is { Length: > 0 } png)
        {
            // WatermarkBitmapFactory draws at four times 96 DPI and puts the opacity in the
            // image's alpha, so a pixel is 72 / 96 / 4 points.
            var image = XImage.FromStream(new MemoryStream(png));
            var (imageWidth, imageHeight) = (image.PixelWidth * 0.1875, image.PixelHeight * 0.1875);
            graphics.DrawImage(image, centre.X - imageWidth / 2, centre.Y - imageHeight / 2, imageWidth, imageHeight);
        }
        else
        {
            var alpha = (int)Math.Round(Math.Clamp(watermark.Opacity, 0, 1) * 255);
            graphics.DrawString(watermark.Text, new XFont(watermark.FontFamily, watermark.FontSize),
                new XSolidBrush(XColor.FromArgb(alpha, 72, 79, 89)),
                new XRect(centre.X - width, centre.Y - height, width * 2, height * 2), XStringFormats.Center);
        }
        graphics.Restore(state);
    }

    /// <summary>
    /// The page size as displayed: width and height trade places for a quarter turn.
    /// </summary>
    private static (double Width, double Height) DisplaySize(PdfPage page) => (page.Rotate % 180 + 180) % 180 == 90
        ? (page.Height.Point, page.Width.Point)
        : (page.Width.Point, page.Height.Point);

    private static SharpDocument OpenForImport(string path, string? password) => string.IsNullOrEmpty(password)
        ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
        : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
}
