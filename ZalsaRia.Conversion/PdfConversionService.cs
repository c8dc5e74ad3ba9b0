/*
 * Turns a list of page references into a Word document, a PowerPoint presentation or numbered PNG
 * files. Word and PowerPoint output goes through WriteSafely, whose path reaches
 * WithConversionPages with OCR enabled, which hands a layout to the matching builder. Images skip
 * that pipeline: each page is rendered, encoded with its rotation and written directly.
 */
using System.IO.Compression;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    private readonly PdfFileService _files;
    private readonly PdfRenderService _renderer;
    private readonly IPdfOcrService? _ocr;
    private readonly Action<string>? _diagnosticLog;

    public PdfConversionService(
        PdfFileService files,
        PdfRenderService renderer,
        IPdfOcrService? ocr = null,
        Action<string>? diagnosticLog = null)
    {
        _files = files;
        _renderer = renderer;
        _ocr = ocr;
        _diagnosticLog = diagnosticLog;
    }

    public void ConvertToWord(IReadOnlyList<PageReference> pages, string destination)
    {
        WriteSafely(destination, path => WithConversionPages(pages, layout => CreateWordDocument(layout, path), enableOcr: true, ConversionTarget.Word));
    }

    public void ConvertToPowerPoint(IReadOnlyList<PageReference> pages, string destination)
    {
        WriteSafely(destination, path => WithConversionPages(pages, layout => CreatePresentation(layout, path), enableOcr: true, ConversionTarget.PowerPoint));
    }

    public IReadOnlyList<string> ConvertToImages(IReadOnlyList<PageReference> pages, string outputDirectory, string baseName)
    {
        // Creating an existing directory is not an error, so repeated exports into one folder
        // work.
        Directory.CreateDirectory(outputDirectory);
        var written = new List<string>();
        // An empty page list still creates the directory and returns an empty list.
        for (var index = 0; index < pages.Count; index++)
        {
            var reference = pages[index];
            var bytes = PngEncoder.EncodeOpaque(_renderer.Render(reference, 3000), reference.Rotation);
            // The index is zero-based but names are one-based and zero-padded, so the first page
            // of "report" becomes "report-page-001.png".
            var path = Path.Combine(outputDirectory, $"{baseName}-page-{index + 1:000}.png");
            File.WriteAllBytes(path, bytes);
            written.Add(path);
        }

        // Paths come back in the same order as the input pages.
        return written;
    }
}
