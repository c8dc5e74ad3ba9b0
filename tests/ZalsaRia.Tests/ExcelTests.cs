/*
 * Checks PdfExcelConversionService by converting PDF pages to xlsx files and reading them back
 * with the Open XML SDK. Convert writes each workbook under a new name and requires it to pass
 * OpenXmlValidator with cell format 0 borderless. It then flattens each sheet into a Sheet record
 * of its non-empty cell texts, the text in its drawings and its image count, and the tests look
 * for rows and words in those records. The shared service can OCR pages through Tesseract, and one
 * check swaps in a service without OCR.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using ZalsaRia.Excel;
using ZalsaRia.Ocr.Tesseract;

namespace ZalsaRia.Tests;

public sealed class ExcelTests : IDisposable
{
    private readonly TestFiles _files = new();
    /// <summary>
    /// Default service for Convert, with Tesseract OCR.
    /// </summary>
    private readonly PdfExcelConversionService _service = new(new PdfFileService(), new PdfRenderService(), new TesseractPdfOcrService());

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Six rows of cells named by prefix, row and column, such as "a2x3" for row 2, column 3.
    /// </summary>
    private static string[][] TableRows(string prefix, int columns) =>
        Enumerable.Range(0, 6).Select(row => Enumerable.Range(0, columns).Select(column => $"{prefix}{row}x{column}").ToArray()).ToArray();

    [Fact]
    public void Ruled_tables_become_sheet_cells_per_page_or_in_one_sheet()
    {
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(_files.Write("tables.pdf", TestFiles.Table(TableRows("a", 4)), TestFiles.Table(TableRows("b", 4))));

        // One worksheet per page names the sheets after the pages, while the single-sheet mode
        // puts both tables' rows into one sheet.
        var perPage = Convert(session.Pages, ExcelWorksheetMode.OneWorksheetPerPage);
        Assert.Equal(["Page 1", "Page 2"], perPage.Select(sheet => sheet.Name));
        AssertTable(perPage[0], "a");
        AssertTable(perPage[1], "b");

        var single = Assert.Single(Convert(session.Pages, ExcelWorksheetMode.SingleWorksheet));
        AssertTable(single, "a");
        AssertTable(single, "b");

        // A decimal comma keeps its text; a comma grouping thousands still makes a number.
        session.Open(_files.Write("numbers.pdf", TestFiles.Table(["Item", "Share", "Count"], ["a", "1,5", "1,200"], ["b", "2,5", "2,400"], ["c", "3,5", "3,600"], ["d", "4,5", "4,800"])));
        // "1,5" stays as written while "1,200" is stored as the number 1200, so the row reads a,
        // 1,5, 1200.
        Assert.Contains(["a", "1,5", "1200"], Assert.Single(Convert(session.Pages, ExcelWorksheetMode.OneWorksheetPerPage)).Rows);
    }

    [Fact]
    public void Prose_keeps_its_layout_and_differing_tables_fall_back_to_plain_lines()
    {
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(_files.Write("mixed.pdf",
            (page, font) =>
            {
                // Page 1 holds two lines of prose above a three-column table, and page 2 holds a
                // five-column table.
                TestFiles.Lines("The quick brown fox jumps over the lazy dog", "while seven tired wizards quietly watch the river")(page, font);
                TestFiles.Table(TableRows("d", 3))(page, font);
            },
            TestFiles.Table(TableRows("c", 5))));

        var prose = Assert.Single(Convert([session.Pages[0]], ExcelWorksheetMode.OneWorksheetPerPage));
        Assert.Equal("Page 1", prose.Name);
        // The prose comes back as drawn text in the sheet, while the table below it still fills
        // cells.
        Assert.Contains("The quick brown fox jumps over the lazy dog", prose.DrawnText);
        Assert.Contains("while seven tired wizards quietly watch the river", prose.DrawnText);
        Assert.Contains(["d2x0", "d2x1", "d2x2"], prose.Rows);

        // Tables of three and five columns do not share columns, so the single sheet falls back to
        // plain lines: each PDF line, prose or table row, becomes one cell, and two rows read Page
        // 1 and Page 2.
        var single = Assert.Single(Convert([session.Pages[1], session.Pages[0]], ExcelWorksheetMode.SingleWorksheet));
        Assert.Equal("Table 1", single.Name);
        Assert.Equal(["Page 1", "Page 2"], single.Rows.Where(row => row[0].StartsWith("Page ")).Select(row => row[0]));
        Assert.Contains(["The quick brown fox jumps over the lazy dog"], single.Rows);
        Assert.Contains(["c3x0 c3x1 c3x2 c3x3 c3x4"], single.Rows);
    }

    [Fact]
    public void Page_without_a_text_layer_is_read_by_ocr_and_text_edits_replace_words()
    {
        var text = _files.Write("text.pdf", (page, font) =>
        {
            page.AddText("Scanned receipt total", 28, new(72, 700), font);
            page.AddText("Thank you for shopping", 28, new(72, 600), font);
        });
        // A text page rendered at 1700 pixels wide is placed as the only content of a full A4
        // page, so the scan has no text layer and its words can come only from OCR.
        var png = PngEncoder.EncodeOpaque(new PdfRenderService().Render(new PageReference(text, 0), 1700));
        var session = new PdfDocumentSession(new PdfFileService());
        session.Open(_files.Write("scan.pdf", (page, _) => page.AddPng(png, new(0, 0, 595, 842))));
        var scanned = Assert.Single(Convert(session.Pages, ExcelWorksheetMode.OneWorksheetPerPage));
        Assert.All("Scanned receipt total Thank you for shopping".Split(' '), word => Assert.Contains(word, scanned.AllText));
        // Without an OCR service the page image stays in the sheet.
        Assert.Equal(1, Assert.Single(Convert(session.Pages, ExcelWorksheetMode.OneWorksheetPerPage, new(new PdfFileService(), new PdfRenderService()))).Images);

        session.Open(_files.Write("edit.pdf", TestFiles.Lines("The quick brown fox jumps over the lazy dog", "Original words here")));
        // The rectangle from y 0.1, 0.02 high, catches only the second line.
        var hit = new PdfTextSearchService().SelectText(session.Pages[0], 0.1, 0.1, 0.3, 0.02)!;
        Assert.Equal("Original words here", hit.Text);
        // The edit carries a small white picture. The sheet should then show the replacement
        // instead of the original words, with the other line kept.
        session.ApplyTextEdit(0, new PdfTextEdit(hit.Text, "Replacement", hit.X, hit.Y, hit.Width, hit.Height,
            hit.PageWidth, hit.PageHeight, hit.FontFamily, hit.FontSize, hit.FontSize, false, false,
            PdfTextAlignment.Left, 0, 0, TestFiles.SolidPng(8, 2, 255, 255, 255)));
        var edited = Assert.Single(Convert(session.Pages, ExcelWorksheetMode.OneWorksheetPerPage));
        Assert.Contains("Replacement", edited.AllText);
        Assert.DoesNotContain("Original", edited.AllText);
        Assert.Contains("lazy dog", edited.AllText);
    }

    private static void AssertTable(Sheet sheet, string prefix)
    {
        for (var row = 1; row < 6; row++)
        {
            var cells = sheet.Rows.Single(cells => cells.Contains($"{prefix}{row}x0"));
            Assert.Equal(Enumerable.Range(0, 4).Select(column => $"{prefix}{row}x{column}"), cells);
        }
    }

    private Sheet[] Convert(IReadOnlyList<PageReference> pages, ExcelWorksheetMode mode, PdfExcelConversionService? service = null)
    {
        // A fresh GUID-named file per call keeps conversions in one test from overwriting each
        // other.
        var path = _files.PathOf($"{Guid.NewGuid():N}.xlsx");
        (service ?? _service).Convert(pages, path, mode);
        using var document = SpreadsheetDocument.Open(path, false);
        // Projecting errors to their descriptions makes a failing check print the validator's
        // messages.
        Assert.Empty(new OpenXmlValidator().Validate(document).Select(error => error.Description));
        var workbook = document.WorkbookPart!;
        // Blank cells take format 0, which must carry no border.
        Assert.Equal(0u, workbook.WorkbookStylesPart!.Stylesheet!.CellFormats!.Elements<CellFormat>().First().BorderId?.Value ?? 0);
        return workbook.Workbook!.Sheets!.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Select(sheet =>
        {
            var part = (WorksheetPart)workbook.GetPartById(sheet.Id!);
            // Empty cells, and rows left with no text, are dropped, so rows compare by content
            // alone.
            var rows = part.Worksheet!.Descendants<Row>()
                .Select(row => row.Elements<Cell>().Select(cell => cell.InnerText).Where(text => text.Length > 0).ToArray())
                .Where(cells => cells.Length > 0).ToArray();
            // A sheet without a drawings part gives no drawn text and zero images.
            var drawn = part.DrawingsPart?.WorksheetDrawing!.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Select(text => text.Text).ToArray() ?? [];
            return new Sheet(sheet.Name!, rows, drawn, part.DrawingsPart?.ImageParts.Count() ?? 0);
        }).ToArray();
    }

    private sealed record Sheet(string Name, string[][] Rows, string[] DrawnText, int Images)
    {
        /// <summary>
        /// Joins cell and drawing text into one string for word checks that ignore where the text
        /// sits.
        /// </summary>
        public string AllText => string.Join(" ", Rows.SelectMany(row => row).Concat(DrawnText));
    }
}
