/*
 * Converts generated PDFs to Word, PowerPoint and PNG files with the real file, render and OCR
 * services, then reads the output back. Each Office file must pass OpenXmlValidator, and the tests
 * check its text, tables, slides, frames and shape order, or the pixels of the images. Every test
 * starts from Open, and its session's Pages feed the conversion service.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using ZalsaRia.Conversion;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using ZalsaRia.Ocr.Tesseract;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalsaRia.Tests;

public sealed class ConversionTests : IDisposable
{
    private readonly TestFiles _files = new();
    private readonly List<string> _log = [];
    private readonly PdfConversionService _service;

    /// <summary>
    /// The service reports progress through the callback, here _log.Add, so a test can check the
    /// messages.
    /// </summary>
    public ConversionTests() => _service = new PdfConversionService(new PdfFileService(), new PdfRenderService(), new TesseractPdfOcrService(), _log.Add);

    public void Dispose() => _files.Dispose();

    [Fact]
    public void Word_document_holds_the_text_lines_and_a_table_of_the_cells_words()
    {
        // One page holds two text lines and then a four-column table drawn by TestFiles.Table.
        var session = Open("report.pdf", (page, font) =>
        {
            TestFiles.Lines("Quarterly report for the northern region", "Prepared by the finance team")(page, font);
            TestFiles.Table(["Item", "Count", "Price", "Total"], ["Red apples", "3", "1.50", "4.50"], ["Pears", "2", "2.00", "4.00"])(page, font);
        });
        var path = _files.PathOf("report.docx");
        _service.ConvertToWord(session.Pages, path);

        using var document = WordprocessingDocument.Open(path, false);
        AssertValid(document);
        var body = document.MainDocumentPart!.Document!.Body!;
        // A paragraph's text may be split over several runs, so the runs are joined before
        // comparing.
        var paragraphs = body.Descendants<W.Paragraph>().Select(paragraph => string.Concat(paragraph.Descendants<W.Text>().Select(item => item.Text))).ToArray();
        Assert.Contains("Quarterly report for the northern region", paragraphs);
        Assert.Contains("Prepared by the finance team", paragraphs);
        var table = Assert.Single(body.Descendants<W.Table>());
        // A cell's runs are joined with spaces, so "Red apples" matches even when its two words
        // are separate runs.
        var rows = table.Elements<W.TableRow>()
            .Select(row => row.Elements<W.TableCell>().Select(cell => string.Join(" ", cell.Descendants<W.Text>().Select(item => item.Text))).ToArray())
            .ToArray();
        Assert.Equal(["Item", "Count", "Price", "Total"], rows[0]);
        Assert.Equal(["Red apples", "3", "1.50", "4.50"], rows[1]);
        Assert.Equal(["Pears", "2", "2.00", "4.00"], rows[2]);
        // Each word of a cell keeps its own tab stop.
        var twoWords = table.Descendants<W.Paragraph>().Single(paragraph => paragraph.InnerText.Contains("Red"));
        Assert.Equal(2, twoWords.ParagraphProperties!.Tabs!.Elements<W.TabStop>().Count());
        // Pages in the log are one-based, so a single page logs "Completed page 1 of 1".
        Assert.Contains(_log, line => line.StartsWith("Completed page 1 of 1"));
        // The background, whose erased text areas are opaque, lies behind the text boxes and the table.
        var depths = body.Descendants<DocumentFormat.OpenXml.Vml.Shape>().ToDictionary(
            shape => shape.Id!.Value!, shape => -long.Parse(Regex.Match(shape.Style!.Value!, "z-index:(-?[0-9]+)").Groups[1].Value));
        // Depth is the negated z-index, so a larger depth lies further back; every shape but the
        // background needs a smaller depth, that is a higher z-index.
        var background = Assert.Single(depths, depth => depth.Key.StartsWith("ZalsaRia_Background_"));
        Assert.All(depths.Where(depth => depth.Key != background.Key), depth => Assert.True(depth.Value < background.Value));
    }

    [Fact]
    public void PowerPoint_has_a_slide_per_page_with_its_text()
    {
        // Two pages made by TestFiles.Lines, so two slides are expected, in page order.
        var session = Open("slides.pdf", TestFiles.Lines("First slide title", "with a second line"), TestFiles.Lines("Second slide words"));
        var path = _files.PathOf("slides.pptx");
        _service.ConvertToPowerPoint(session.Pages, path);

        using var document = PresentationDocument.Open(path, false);
        AssertValid(document);
        // Slides are taken in SlideIdList order, and each slide's trimmed text runs are joined
        // with spaces.
        var slides = document.PresentationPart!.Presentation!.SlideIdList!.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            .Select(id => (SlidePart)document.PresentationPart.GetPartById(id.RelationshipId!))
            .Select(slide => string.Join(" ", slide.Slide!.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Select(text => text.Text.Trim())))
            .ToArray();
        Assert.Equal(2, slides.Length);
        Assert.Equal("First slide title with a second line", slides[0]);
        Assert.Equal("Second slide words", slides[1]);
    }

    [Fact]
    public void Images_are_written_one_a_page_in_the_shape_of_the_turned_page()
    {
        var session = Open("pictures.pdf", TestFiles.Lines("Upright"), TestFiles.Lines("Turned"));
        // The second page is turned a quarter turn clockwise and the first stays upright.
        session.Rotate(1, clockwise: true);
        var folder = _files.PathOf("images/out");

        var written = _service.ConvertToImages(session.Pages, folder, "pictures");

        // Files are named from the base name, "-page-" and a three-digit one-based page number.
        Assert.Equal([Path.Combine(folder, "pictures-page-001.png"), Path.Combine(folder, "pictures-page-002.png")], written);
        var upright = TestFiles.DecodePng(File.ReadAllBytes(written[0]));
        var turned = TestFiles.DecodePng(File.ReadAllBytes(written[1]));
        Assert.True(upright.Height > upright.Width);
        // The upright page renders taller than wide, so the turned image must have the two sizes
        // swapped.
        Assert.Equal((upright.Height, upright.Width), (turned.Width, turned.Height));
        // A corner pixel must have a red value of 255, so blank page area is not rendered dark.
        Assert.Equal(255, turned.GetPixel(10, 10).R);
        // Turned clockwise, the line at the top left of the page runs down the right edge from the
        // top; turned the other way it would run up the left edge from the bottom.
        bool DarkAt(double x, double y) => turned.GetPixel((int)(x * turned.Width), (int)(y * turned.Height)).R < 100;
        // DarkAt samples at fractions of the image size; the 60 steps of 0.001 scan y from 0.12 to
        // 0.179 at x = 0.92, and one pixel with red below 100 is enough.
        Assert.Contains(Enumerable.Range(0, 60), step => DarkAt(0.92, 0.12 + step * 0.001));
        // The scan at x = 0.08, from y = 0.82 to 0.879, must find nothing dark.
        Assert.DoesNotContain(Enumerable.Range(0, 60), step => DarkAt(0.08, 0.82 + step * 0.001));
    }

    [Fact]
    public void Scanned_table_page_gets_its_words_through_ocr()
    {
        var source = _files.Write("table.pdf", (page, font) =>
        {
            page.AddText("Delivery note", 20, new(72, 760), font);
            TestFiles.Table(["Item", "Count", "Price", "Total"], ["Red apples", "3", "1.50", "4.50"], ["Pears", "2", "2.00", "4.00"], ["Plums", "5", "0.50", "2.50"])(page, font);
            // A tall last row, as for a signature box, below the four rows of 24 points.
            page.DrawLine(new(50, 604), new(50, 480));
            // With the line above, these close a box 124 points tall, from y 604 down to 480,
            // between x 50 and 450.
            page.DrawLine(new(450, 604), new(450, 480));
            page.DrawLine(new(50, 480), new(450, 480));
        });
        // Render takes a pixel width, so 1700 pixels across a 595-point page is about 206 pixels
        // per inch.
        var png = PngEncoder.EncodeOpaque(new PdfRenderService().Render(new PageReference(source, 0), 1700));
        // The image fills the whole 595 by 842 point page, so the new PDF has no text layer and
        // its words can only come through OCR.
        var session = Open("scan.pdf", (page, _) => page.AddPng(png, new(0, 0, 595, 842)));
        var path = _files.PathOf("scan.docx");
        _service.ConvertToWord(session.Pages, path);

        using var document = WordprocessingDocument.Open(path, false);
        AssertValid(document);
        var text = string.Join(" ", document.MainDocumentPart!.Document!.Body!.Descendants<W.Text>().Select(item => item.Text));
        // Words are checked one by one against the joined text, so their order and run boundaries
        // do not matter.
        Assert.All("Delivery apples Pears Plums 1.50 4.50".Split(' '), word => Assert.Contains(word, text));
        var table = Assert.Single(document.MainDocumentPart.Document!.Body!.Descendants<W.Table>());
        // Cells of a scanned grid keep their words' height as exact line spacing, in twips.
        var exact = table.Descendants<W.SpacingBetweenLines>().Where(spacing => spacing.LineRule?.Value == W.LineSpacingRuleValues.Exact).ToArray();
        Assert.NotEmpty(exact);
        // 100 to 600 twips is 5 to 30 points, at 20 twips a point.
        Assert.All(exact, spacing => Assert.InRange(int.Parse(spacing.Line!), 100, 600));
        // A line is one tab to its place in the cell, then its words once, in a frame at its place
        // on the page, in twips.
        var lines = table.Descendants<W.Paragraph>().Where(paragraph => paragraph.ParagraphProperties?.FrameProperties is not null).ToArray();
        // A line's words are joined by no-break spaces, U+00A0, and "Red apples" must form exactly
        // one line.
        Assert.Single(lines, line => line.InnerText == "Red\u00A0apples");
        // Comparing the split words with their distinct set catches a word written twice in a
        // line.
        Assert.All(lines, line => Assert.Equal(line.InnerText.Split('\u00A0').Distinct(), line.InnerText.Split('\u00A0')));
        Assert.All(lines, line =>
        {
            Assert.Single(line.Descendants<W.TabChar>());
            // The first tab stop must lie within 400 twips, 20 points, of the cell's start.
            Assert.InRange(line.ParagraphProperties!.Tabs!.Elements<W.TabStop>().First().Position!.Value, 0, 400);
            // 1000 to 9000 twips is 50 to 450 points, the horizontal span of the drawn table.
            Assert.InRange(int.Parse(line.ParagraphProperties.FrameProperties!.X!), 1000, 9000);
            // 2800 to 7300 twips is 140 to 365 points from the top, PDF y 702 down to 477 on the
            // 842-point page, which covers the rows and the tall last box.
            Assert.InRange(int.Parse(line.ParagraphProperties.FrameProperties.Y!), 2800, 7300);
        });
    }

    [Fact]
    public void Text_edit_shows_its_replacement_and_not_the_original()
    {
        var session = Open("edit.pdf", TestFiles.Lines("Keep this line", "Original words here"));
        // The box, in fractions of the page, is placed over the second line, which the next
        // assertion confirms.
        var hit = new PdfTextSearchService().SelectText(session.Pages[0], 0.1, 0.105, 0.3, 0.01)!;
        Assert.Equal("Original words here", hit.Text);
        // The edit reuses the hit's box, page size and font, so the conversion must put
        // "Replacement" where the original stood.
        session.ApplyTextEdit(0, new PdfTextEdit(hit.Text, "Replacement", hit.X, hit.Y, hit.Width, hit.Height,
            hit.PageWidth, hit.PageHeight, hit.FontFamily, hit.FontSize, hit.FontSize, false, false,
            PdfTextAlignment.Left, 0, 0, TestFiles.SolidPng(8, 2, 255, 255, 255)));

        var word = _files.PathOf("edit.docx");
        _service.ConvertToWord(session.Pages, word);
        using (var document = WordprocessingDocument.Open(word, false))
        {
            AssertValid(document);
            var text = string.Join(" ", document.MainDocumentPart!.Document!.Body!.Descendants<W.Text>().Select(item => item.Text));
            Assert.Contains("Replacement", text);
            Assert.Contains("Keep", text);
            // The text is read from the document's runs, so the original words must be gone from
            // Word and not merely covered.
            Assert.DoesNotContain("Original", text);
        }
        var slides = _files.PathOf("edit.pptx");
        _service.ConvertToPowerPoint(session.Pages, slides);
        using (var document = PresentationDocument.Open(slides, false))
        {
            var text = string.Join(" ", document.PresentationPart!.SlideParts.Single().Slide!.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Select(item => item.Text));
            Assert.Contains("Replacement", text);
            // The same session converted to PowerPoint must also drop the original words from its
            // single slide.
            Assert.DoesNotContain("Original", text);
        }
    }

    /// <summary>
    /// The PDF is written through TestFiles, one builder action per page, and opened in a fresh
    /// session over a new PdfFileService.
    /// </summary>
    private PdfDocumentSession Open(string name, params Action<UglyToad.PdfPig.Writer.PdfPageBuilder, UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont>[] pages)
    {
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(_files.Write(name, pages));
        return session;
    }

    /// <summary>
    /// Each error becomes "XPath: description", so a failure shows where and what is invalid.
    /// </summary>
    private static void AssertValid(OpenXmlPackage document) =>
        Assert.Empty(new OpenXmlValidator().Validate(document).Select(error => $"{error.Path?.XPath}: {error.Description}"));
}
