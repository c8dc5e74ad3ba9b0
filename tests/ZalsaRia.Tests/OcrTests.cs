/*
 * Checks TesseractPdfOcrService on a rendered page and on unusable input. The first test writes
 * text with PdfPig, renders it at 1700 pixels and encodes a PNG. It then expects each word back in
 * reading order, with a box in page fractions and a confidence from the engine. The second builds
 * a language data folder from the bundled English file and checks which exception each setup of
 * that folder raises.
 */
using UglyToad.PdfPig.Core;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using ZalsaRia.Ocr.Tesseract;

namespace ZalsaRia.Tests;

public sealed class OcrTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task Rendered_page_is_read_back_as_words_with_their_boxes_and_confidences()
    {
        var path = _files.Write("scan.pdf", (page, font) =>
        {
            page.AddText("Invoice number 12345", 24, new PdfPoint(72, 700), font);
            page.AddText("Total amount due", 24, new PdfPoint(300, 400), font);
        });
        var rendered = new PdfRenderService().Render(new PageReference(path, 0), 1700);
        // Two languages joined by "+", with no data folder given.
        var service = new TesseractPdfOcrService(null, "ind+eng");

        var words = await service.RecognizeAsync(PngEncoder.Encode(rendered));

        Assert.Equal(["Invoice", "number", "12345", "Total", "amount", "due"], words.Select(word => word.Text));
        // 72 points from the left of a 595-point page is about 0.121 of the width; each check
        // allows 0.01 either way.
        Assert.InRange(words[0].X, 72 / 595.0 - 0.01, 72 / 595.0 + 0.01);
        // The baseline is 700 points up an 842-point page, and the word's top is taken as 18
        // points above it for 24-point text: (842 - 700 - 18) / 842 ≈ 0.147.
        Assert.InRange(words[0].Y, (842 - 700 - 18) / 842.0 - 0.01, (842 - 700 - 18) / 842.0 + 0.01);
        Assert.InRange(words[3].X, 300 / 595.0 - 0.01, 300 / 595.0 + 0.01);
        // For Total, the bottom of the box sits near the baseline at 400: (842 - 400) / 842 ≈
        // 0.525.
        Assert.InRange(words[3].Y + words[3].Height, (842 - 400) / 842.0 - 0.01, (842 - 400) / 842.0 + 0.01);
        // The engine's own confidences, not the default of 1.
        Assert.All(words, word => Assert.InRange(word.Confidence, 0.6, 1));
        Assert.Contains(words, word => word.Confidence < 0.99);
    }

    [Fact]
    public async Task Service_refuses_empty_input_and_language_data_it_does_not_trust()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => new TesseractPdfOcrService().RecognizeAsync([]));
        // The English data shipped under tessdata next to the tests is copied into a private
        // folder, and the checks below add files to it one at a time.
        var english = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "tessdata", "eng.traineddata"));
        var png = TestFiles.SolidPng(64, 64, 255, 255, 255);
        var folder = _files.PathOf("tessdata");
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "eng.traineddata"), english);

        // The folder has eng but no ind file, so asking for eng+ind fails with
        // FileNotFoundException.
        await Assert.ThrowsAsync<FileNotFoundException>(() => new TesseractPdfOcrService(folder, "eng+ind").RecognizeAsync(png));
        File.WriteAllBytes(Path.Combine(folder, "fra.traineddata"), english);
        // Here fra.traineddata holds the English data, and the service refuses it with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new TesseractPdfOcrService(folder, "fra").RecognizeAsync(png));
        File.WriteAllBytes(Path.Combine(folder, "ind.traineddata"), english);
        // Once ind.traineddata exists, also holding the English data, eng+ind fails with
        // InvalidDataException instead.
        await Assert.ThrowsAsync<InvalidDataException>(() => new TesseractPdfOcrService(folder, "eng+ind").RecognizeAsync(png));
        // With eng alone, a blank white 64 by 64 image yields no words.
        Assert.Empty(await new TesseractPdfOcrService(folder, "eng").RecognizeAsync(png));
    }
}
