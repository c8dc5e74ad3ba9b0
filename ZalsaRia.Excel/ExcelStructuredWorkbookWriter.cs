/*
 * Builds .xlsx workbooks from page layouts with the Open XML SDK. TryWrite picks the largest
 * qualifying detected table on each page and fills its cells from the words whose centers fall
 * inside each grid cell. It then writes either one combined worksheet or one worksheet per page.
 * It returns false before any file is created if a page has no qualifying table, or if combined
 * tables disagree on column count. WriteSimpleCombined writes each page's text lines as merged
 * rows instead. Both paths share line grouping, cell builders and a fixed stylesheet whose format
 * indices are referenced by number.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ZalsaRia.Excel;

internal static class ExcelStructuredWorkbookWriter
{
    /// <summary>
    /// Minimum number of cell columns, which is boundary count minus one, for a table to be treated
    /// as structured.
    /// </summary>
    private const int MinimumStructuredColumns = 4;
    /// <summary>
    /// Minimum Width times Height of a table candidate, in the layout's own coordinate units.
    /// </summary>
    private const double MinimumStructuredArea = 0.1;

    public static bool TryWrite(IReadOnlyList<ExcelPageLayout> pages, string path, ExcelWorksheetMode mode)
    {
        var tables = new List<TableData>(pages.Count);
        foreach (var page in pages)
        {
            // Columns and Rows hold boundary positions, so five column boundaries give four cells
            // and just pass, and three row boundaries give a header row plus one data row. The
            // largest area wins, and ties keep the earliest table because OrderByDescending is
            // stable.
            var candidate = page.Tables
                .Where(candidate => candidate.Columns.Count - 1 >= MinimumStructuredColumns
                    && candidate.Rows.Count >= 3
                    && candidate.Width * candidate.Height >= MinimumStructuredArea)
                .OrderByDescending(candidate => candidate.Width * candidate.Height)
                .FirstOrDefault();
            // A single page without a qualifying table abandons the whole structured workbook, and
            // no file has been opened yet at this point.
            if (candidate is null) return false;
            tables.Add(ExtractTable(page, candidate));
        }

        // The combined sheet stacks every table under the first table's header and indexes all of
        // them by the first table's column count, so differing widths cannot be merged.
        if (mode == ExcelWorksheetMode.SingleWorksheet && tables.Select(table => table.ColumnCount).Distinct().Count() != 1)
            return false;

        // The using declaration disposes the package when the method returns, after the workbook
        // is saved.
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook(new BookViews(new WorkbookView()));
        // The StyleIndex numbers passed to TextCell and ValueCell are positions in the CellFormats
        // list built here.
        WriteStyles(workbook.AddNewPart<WorkbookStylesPart>());
        var sheets = workbook.Workbook.AppendChild(new Sheets());
        if (mode == ExcelWorksheetMode.SingleWorksheet)
        {
            var worksheet = workbook.AddNewPart<WorksheetPart>();
            // combined: true selects the two-row header, with In and Out in their own cells under
            // the transaction columns.
            WriteStructuredSheet(worksheet, pages, tables, combined: true);
            sheets.Append(new Sheet
            {
                Id = workbook.GetIdOfPart(worksheet),
                SheetId = 1,
                Name = "Table 1"
            });
        }
        else
        {
            for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
            {
                var worksheet = workbook.AddNewPart<WorksheetPart>();
                // Each sheet receives only its own page and table, so its metadata, column widths
                // and orientation come from that page alone.
                WriteStructuredSheet(worksheet, [pages[pageIndex]], [tables[pageIndex]], combined: false);
                sheets.Append(new Sheet
                {
                    Id = workbook.GetIdOfPart(worksheet),
                    SheetId = (uint)(pageIndex + 1),
                    Name = "Page " + (pageIndex + 1)
                });
            }
        }

        workbook.Workbook.Save();
        return true;
    }

    /// <summary>
    /// Writes no table structure. For each page it writes a title row in style 2 merged across A:J,
    /// then one merged row per grouped text line, then skips one blank row. For example, pages with
    /// three lines and one line use rows 1–4, blank 5, then 6–7, blank 8.
    /// </summary>
    public static void WriteSimpleCombined(IReadOnlyList<ExcelPageLayout> pages, string path)
    {
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook(new BookViews(new WorkbookView()));
        WriteStyles(workbook.AddNewPart<WorkbookStylesPart>());
        var worksheet = workbook.AddNewPart<WorksheetPart>();
        var rows = new List<Row>();
        var row = 1;
        var merges = new List<MergeCell>();
        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            var titleRow = NewRow(row, 24);
            titleRow.Append(TextCell(1, row, "Page " + (pageIndex + 1), 2));
            rows.Add(titleRow);
            merges.Add(new MergeCell { Reference = $"A{row}:J{row}" });
            row++;
            foreach (var line in GroupLines(pages[pageIndex].Text))
            {
                var contentRow = NewRow(row);
                contentRow.Append(TextCell(1, row, JoinWords(line), 1));
                rows.Add(contentRow);
                merges.Add(new MergeCell { Reference = $"A{row}:J{row}" });
                row++;
            }
            // The separator row is only skipped in numbering and is never added as a Row element.
            row++;
        }
        // Ten columns of width 16 match the A:J merges. row - 1 includes the trailing blank row,
        // and Math.Max keeps the dimension at A1:J1 when there are no pages.
        worksheet.Worksheet = CreateWorksheet(10, Math.Max(1, row - 1), Enumerable.Repeat(16d, 10).ToArray(), rows, merges, false);
        worksheet.Worksheet.Save();
        var sheets = workbook.Workbook.AppendChild(new Sheets());
        sheets.Append(new Sheet { Id = workbook.GetIdOfPart(worksheet), SheetId = 1, Name = "Table 1" });
        workbook.Workbook.Save();
    }

    /// <summary>
    /// Lays out two metadata rows, then a one- or two-row header, then the data rows of every
    /// table, skipping each table's first row because it is that table's header. Widths, metadata
    /// and header come from the first table. The page is printed landscape when it is wider than
    /// tall.
    /// </summary>
    private static void WriteStructuredSheet(WorksheetPart part, IReadOnlyList<ExcelPageLayout> pages, IReadOnlyList<TableData> tables, bool combined)
    {
        var columnCount = tables[0].ColumnCount;
        var widths = ColumnWidths(tables[0].Bounds);
        var rows = new List<Row>();
        var merges = new List<MergeCell>();
        var rowNumber = 1;
        WriteMetadata(rows, merges, pages[0], tables[0].Bounds, columnCount, ref rowNumber);
        // Transaction columns are detected in the first table's header only, and the header rows
        // use that result for all tables.
        var transaction = FindTransactionColumns(tables[0].Rows[0]);
        WriteHeader(rows, merges, tables[0].Rows[0], transaction, combined, ref rowNumber);
        // Numeric status is decided over all tables together, so each column gets one treatment
        // throughout the sheet.
        var numericColumns = NumericColumns(tables);

        foreach (var table in tables)
            for (var rowIndex = 1; rowIndex < table.Rows.Count; rowIndex++)
            {
                var row = NewRow(rowNumber);
                for (var column = 0; column < table.ColumnCount; column++)
                {
                    var cell = table.Rows[rowIndex][column];
                    // Style 5, centered without wrap, applies only to parsable values in numeric
                    // columns. Other text, including "-" in a numeric column, gets the
                    // left-aligned wrapping style 4.
                    row.Append(ValueCell(column + 1, rowNumber, cell.Text, numericColumns[column] && IsNumeric(cell.Text) ? 5u : 4u, numericColumns[column]));
                }
                rows.Add(row);
                rowNumber++;
            }

        // rowNumber has already been advanced past the last written row, hence the minus one.
        part.Worksheet = CreateWorksheet(columnCount, rowNumber - 1, widths, rows, merges, pages[0].Width > pages[0].Height);
        part.Worksheet.Save();
    }

    /// <summary>
    /// Writes a title row and a label/value row. TryWrite only accepts tables with at least four
    /// columns, so the center text always lands in column C and the right text in D. With exactly
    /// four columns, the right-hand value has no column of its own and is not written.
    /// </summary>
    private static void WriteMetadata(List<Row> rows, List<MergeCell> merges, ExcelPageLayout page, ExcelTable table, int columnCount, ref int rowNumber)
    {
        var metadata = ExtractMetadata(page, table);
        var last = ColumnName(columnCount);
        var rightColumn = Math.Min(4, columnCount);
        var center = Math.Min(3, columnCount);
        var row = NewRow(rowNumber, 30);
        row.Append(TextCell(1, rowNumber, metadata.TopLeft, 1));
        if (columnCount >= 2) merges.Add(new MergeCell { Reference = $"A{rowNumber}:B{rowNumber}" });
        row.Append(TextCell(center, rowNumber, metadata.TopCenter, 2));
        // Style 6 is bold 10pt, centered and wrapped, with no border.
        row.Append(TextCell(rightColumn, rowNumber, metadata.TopRight, 6));
        // The right-hand text spans from the right column to the last column when there is room.
        if (rightColumn < columnCount) merges.Add(new MergeCell { Reference = $"{ColumnName(rightColumn)}{rowNumber}:{last}{rowNumber}" });
        rows.Add(row);
        rowNumber++;

        // Left label goes in A, and its value in B merged to C. The right label goes in
        // rightColumn, and its value in the next column, merged to the last column when at least
        // two columns remain.
        var detailRow = NewRow(rowNumber, 22);
        detailRow.Append(TextCell(1, rowNumber, metadata.BottomLeftLabel, 1));
        if (columnCount >= 2) detailRow.Append(TextCell(2, rowNumber, metadata.BottomLeftValue, 1));
        if (columnCount >= 3) merges.Add(new MergeCell { Reference = $"B{rowNumber}:C{rowNumber}" });
        detailRow.Append(TextCell(rightColumn, rowNumber, metadata.BottomRightLabel, 1));
        if (rightColumn < columnCount)
        {
            detailRow.Append(TextCell(rightColumn + 1, rowNumber, metadata.BottomRightValue, 1));
            if (rightColumn + 1 < columnCount) merges.Add(new MergeCell { Reference = $"{ColumnName(rightColumn + 1)}{rowNumber}:{last}{rowNumber}" });
        }
        rows.Add(detailRow);
        rowNumber++;
    }

    /// <summary>
    /// With twoRows false, the transaction span becomes one merged cell whose title carries "In
    /// Out" on a second line. With twoRows true, the top row holds the titles and the bottom row
    /// holds In and Out under the span. Every other column is merged vertically across both rows.
    /// </summary>
    private static void WriteHeader(List<Row> rows, List<MergeCell> merges, IReadOnlyList<CellData> header, (int First, int Last)? transaction, bool twoRows, ref int rowNumber)
    {
        if (!twoRows)
        {
            var row = NewRow(rowNumber, 34);
            for (var column = 0; column < header.Count; column++)
            {
                if (transaction is { } span && column == span.First)
                {
                    row.Append(TextCell(column + 1, rowNumber, TransactionTitle(header, span, true), 3));
                    // Empty style-3 cells fill the merged range so the border style is present on
                    // every cell the merge covers.
                    for (var fill = span.First + 1; fill <= span.Last; fill++) row.Append(TextCell(fill + 1, rowNumber, string.Empty, 3));
                    merges.Add(new MergeCell { Reference = $"{ColumnName(column + 1)}{rowNumber}:{ColumnName(span.Last + 1)}{rowNumber}" });
                    // Jumps to the span's last column so the loop's increment continues after the
                    // span.
                    column = span.Last;
                    continue;
                }
                row.Append(TextCell(column + 1, rowNumber, header[column].Text, 3));
            }
            rows.Add(row);
            rowNumber++;
            return;
        }

        var top = NewRow(rowNumber, 24);
        var bottom = NewRow(rowNumber + 1, 22);
        for (var column = 0; column < header.Count; column++)
        {
            if (transaction is { } span && column == span.First)
            {
                top.Append(TextCell(column + 1, rowNumber, TransactionTitle(header, span, false), 3));
                for (var fill = span.First + 1; fill <= span.Last; fill++) top.Append(TextCell(fill + 1, rowNumber, string.Empty, 3));
                merges.Add(new MergeCell { Reference = $"{ColumnName(column + 1)}{rowNumber}:{ColumnName(span.Last + 1)}{rowNumber}" });
                bottom.Append(TextCell(column + 1, rowNumber + 1, "In", 3));
                bottom.Append(TextCell(span.Last + 1, rowNumber + 1, "Out", 3));
                column = span.Last;
                continue;
            }
            top.Append(TextCell(column + 1, rowNumber, header[column].Text, 3));
            bottom.Append(TextCell(column + 1, rowNumber + 1, string.Empty, 3));
            // Non-transaction headers occupy both header rows through a vertical merge, with the
            // empty bottom cell kept for its border.
            merges.Add(new MergeCell { Reference = $"{ColumnName(column + 1)}{rowNumber}:{ColumnName(column + 1)}{rowNumber + 1}" });
        }
        rows.Add(top);
        rows.Add(bottom);
        rowNumber += 2;
    }

    /// <summary>
    /// Joins the span's header texts, drops standalone In and Out words, and keeps the first
    /// spelling of each repeated word. For example, "Transaction\nIn" and "Transaction\nOut" give
    /// "Transaction", or "Transaction\nIn Out" with subheaders. If only In and Out were present,
    /// the title becomes "Transaction".
    /// </summary>
    private static string TransactionTitle(IReadOnlyList<CellData> header, (int First, int Last) span, bool includeSubheaders)
    {
        var words = string.Join(' ', header
            .Skip(span.First)
            .Take(span.Last - span.First + 1)
            .Select(cell => cell.Text.Replace('\n', ' ')))
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => !word.Equals("In", StringComparison.OrdinalIgnoreCase) && !word.Equals("Out", StringComparison.OrdinalIgnoreCase));
        var title = string.Join(' ', words.Distinct(StringComparer.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(title)) title = "Transaction";
        return includeSubheaders ? title + "\nIn Out" : title;
    }

    /// <summary>
    /// Returns the first adjacent column pair whose combined lowercase text contains "transaksi" or
    /// "transaction" anywhere and also has "in" and "out" as whole words. A word such as "input"
    /// therefore does not count. The span is always exactly two columns.
    /// </summary>
    private static (int First, int Last)? FindTransactionColumns(IReadOnlyList<CellData> header)
    {
        for (var column = 0; column < header.Count - 1; column++)
        {
            var combined = (header[column].Text + " " + header[column + 1].Text).Replace('\n', ' ').ToLowerInvariant();
            var words = combined.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!combined.Contains("transaksi") && !combined.Contains("transaction")) continue;
            if (!words.Any(word => word == "in")) continue;
            if (!words.Any(word => word == "out")) continue;
            return (column, column + 1);
        }
        return null;
    }

    /// <summary>
    /// Builds rows of cell text from consecutive boundary pairs. A word belongs to a cell when its
    /// center lies inside the cell widened by 0.0015 on every side. A word centered right on a
    /// shared boundary can therefore appear in both neighboring cells. The result has one fewer row
    /// and column than there are boundaries.
    /// </summary>
    private static TableData ExtractTable(ExcelPageLayout page, ExcelTable table)
    {
        var rows = new List<IReadOnlyList<CellData>>(table.Rows.Count - 1);
        for (var row = 0; row < table.Rows.Count - 1; row++)
        {
            var cells = new List<CellData>(table.Columns.Count - 1);
            for (var column = 0; column < table.Columns.Count - 1; column++)
            {
                var left = table.Columns[column];
                var right = table.Columns[column + 1];
                var top = table.Rows[row];
                var bottom = table.Rows[row + 1];
                var words = page.Text
                    .Where(word =>
                    {
                        var centerX = word.X + word.Width / 2;
                        var centerY = word.Y + word.Height / 2;
                        return centerX >= left - 0.0015 && centerX <= right + 0.0015 && centerY >= top - 0.0015 && centerY <= bottom + 0.0015;
                    })
                    .OrderBy(word => word.Y)
                    .ThenBy(word => word.X)
                    .ToArray();
                cells.Add(new CellData(words.Length == 0 ? string.Empty : JoinWords(words)));
            }
            rows.Add(cells);
        }
        return new TableData(table, rows);
    }

    /// <summary>
    /// Takes the words centered above the table's top edge, less 0.002, and groups them into lines.
    /// The lines are split into a top block and a bottom block at the largest gap between
    /// consecutive line centers, if that gap is at least 0.018. For example, centers 0.05, 0.07 and
    /// 0.12 give gaps 0.02 and 0.05, so two lines go on top and one goes below.
    /// </summary>
    private static Metadata ExtractMetadata(ExcelPageLayout page, ExcelTable table)
    {
        var words = page.Text
            .Where(word => word.Y + word.Height / 2 < table.Y - 0.002)
            .OrderBy(word => word.Y)
            .ThenBy(word => word.X)
            .ToArray();
        if (words.Length == 0) return new Metadata("", "", "", "", "", "", "");

        var lines = GroupLines(words);
        var count = lines.Count;
        // Without such a gap, count stays at the full line count and every line belongs to the top
        // block.
        if (lines.Count > 1)
        {
            var centers = lines.Select(line => line.Average(word => word.Y + word.Height / 2)).ToArray();
            var gaps = Enumerable.Range(0, centers.Length - 1).Select(index => centers[index + 1] - centers[index]).ToArray();
            var largest = Array.IndexOf(gaps, gaps.Max());
            if (gaps[largest] >= 0.018) count = largest + 1;
        }
        var top = lines.Take(count).SelectMany(line => line).ToArray();
        var bottom = lines.Skip(count).SelectMany(line => line).ToArray();
        var topLeft = ZoneText(top, table, 0);
        var topCenter = ZoneText(top, table, 1);
        var topRight = ZoneText(top, table, 2);
        // When there is no bottom block, the top words are reused, so the label/value row repeats
        // text from the title row.
        if (bottom.Length == 0) bottom = top;
        // The bottom block is split at the table's horizontal midpoint, by word center, into a
        // left and a right label/value pair.
        var midpoint = table.X + table.Width / 2;
        var left = SplitLabelValue(bottom.Where(word => word.X + word.Width / 2 < midpoint).ToArray());
        var right = SplitLabelValue(bottom.Where(word => word.X + word.Width / 2 >= midpoint).ToArray());
        return new Metadata(topLeft, topCenter, topRight, left.Label, left.Value, right.Label, right.Value);
    }

    /// <summary>
    /// Keeps the words whose centers fall in one third of the table's width. The range includes its
    /// left edge and excludes its right, so a word centered at or beyond the table's right edge
    /// matches no zone.
    /// </summary>
    private static string ZoneText(IReadOnlyList<ExcelText> words, ExcelTable table, int zone)
    {
        var left = table.X + table.Width * zone / 3;
        var right = table.X + table.Width * (zone + 1) / 3;
        var matching = words.Where(word => word.X + word.Width / 2 >= left && word.X + word.Width / 2 < right).ToArray();
        return matching.Length == 0 ? string.Empty : JoinWords(matching);
    }

    /// <summary>
    /// The last word containing a colon ends the label, so "No Rek : 123" gives "No Rek :" and
    /// "123". Without a colon, the split falls at the widest gap between adjacent words, and a tie
    /// keeps the earlier gap. A single word becomes the label with an empty value.
    /// </summary>
    private static (string Label, string Value) SplitLabelValue(IReadOnlyList<ExcelText> words)
    {
        if (words.Count == 0) return (string.Empty, string.Empty);
        var ordered = words.OrderBy(word => word.X).ToArray();
        var colon = Array.FindLastIndex(ordered, word => word.Text.Trim() == ":" || word.Text.Contains(':'));
        if (colon >= 0) return (JoinWords(ordered[..(colon + 1)]), JoinWords(ordered[(colon + 1)..]));
        var largestGap = -1d;
        var split = Math.Max(1, ordered.Length / 2);
        for (var index = 0; index < ordered.Length - 1; index++)
        {
            var gap = ordered[index + 1].X - ordered[index].X - ordered[index].Width;
            if (gap <= largestGap) continue;
            largestGap = gap;
            split = index + 1;
        }
        return (JoinWords(ordered[..split]), JoinWords(ordered[split..]));
    }

    /// <summary>
    /// Sorts words by vertical center and then X. Each word joins the most recently created line
    /// whose average center lies within max(0.004, 0.55 × word height) of its own center, or else
    /// starts a new line. A word of height 0.01 therefore tolerates 0.0055. Lines keep the order in
    /// which they were created.
    /// </summary>
    private static IReadOnlyList<List<ExcelText>> GroupLines(IEnumerable<ExcelText> source)
    {
        var lines = new List<List<ExcelText>>();
        foreach (var word in source.OrderBy(word => word.Y + word.Height / 2).ThenBy(word => word.X))
        {
            var center = word.Y + word.Height / 2;
            var line = lines.LastOrDefault(candidate => Math.Abs(candidate.Average(item => item.Y + item.Height / 2) - center)
                <= Math.Max(0.004, word.Height * 0.55));
            if (line is null)
            {
                line = [];
                lines.Add(line);
            }
            line.Add(word);
        }
        return lines;
    }

    /// <summary>
    /// Words within a line are ordered by X and separated by single spaces, with blank words
    /// dropped. Lines are joined by newlines, which later makes IsNumeric reject multi-line cells.
    /// </summary>
    private static string JoinWords(IEnumerable<ExcelText> source)
    {
        var lines = GroupLines(source);
        return string.Join('\n', lines.Select(line => string.Join(' ', line.OrderBy(word => word.X).Select(word => word.Text.Trim()).Where(text => text.Length > 0))));
    }

    /// <summary>
    /// Converts each column's share of the table width into Excel character units. A tenth of the
    /// width gives 17.2, while a fiftieth gives 3.4, which is raised to the minimum of 7.
    /// </summary>
    private static double[] ColumnWidths(ExcelTable table)
    {
        var widths = new double[table.Columns.Count - 1];
        for (var index = 0; index < widths.Length; index++)
        {
            var width = (table.Columns[index + 1] - table.Columns[index]) / table.Width;
            widths[index] = Math.Clamp(Math.Round(width * 172, 1), 7, 42);
        }
        return widths;
    }

    /// <summary>
    /// A column is numeric when at least 70% of its non-empty, non-"-" data values, rounded up,
    /// pass IsNumeric across all tables. Ten values need seven, and three values need all three. A
    /// column with no such values is not numeric.
    /// </summary>
    private static bool[] NumericColumns(IReadOnlyList<TableData> tables)
    {
        var result = new bool[tables[0].ColumnCount];
        for (var column = 0; column < result.Length; column++)
        {
            var values = tables
                .SelectMany(table => table.Rows.Skip(1))
                .Select(row => row[column].Text.Trim())
                .Where(value => value.Length > 0 && value != "-")
                .ToArray();
            result[column] = values.Length > 0 && values.Count(IsNumeric) >= Math.Ceiling(values.Length * 0.7);
        }
        return result;
    }

    /// <summary>
    /// Child elements are appended in the order the SpreadsheetML schema requires: dimension,
    /// views, format, columns, sheet data, merges, margins and page setup. Gridlines are hidden and
    /// each column gets a custom width.
    /// </summary>
    private static Worksheet CreateWorksheet(int columnCount, int rowCount, IReadOnlyList<double> widths, IEnumerable<Row> rows, IReadOnlyList<MergeCell> merges, bool landscape)
    {
        var columns = new Columns();
        for (var column = 0; column < columnCount; column++) columns.Append(new Column { Min = (uint)(column + 1), Max = (uint)(column + 1), Width = widths[column], CustomWidth = true });
        var worksheet = new Worksheet(
            new SheetDimension { Reference = $"A1:{ColumnName(columnCount)}{rowCount}" },
            new SheetViews(new SheetView { WorkbookViewId = 0, ShowGridLines = false, ZoomScale = 100, ZoomScaleNormal = 100 }),
            new SheetFormatProperties { DefaultRowHeight = 18 },
            columns,
            new SheetData(rows));
        // An empty MergeCells element is left out entirely rather than written with no children.
        if (merges.Count > 0)
            worksheet.Append(new MergeCells(merges));
        worksheet.Append(new DocumentFormat.OpenXml.Spreadsheet.PageMargins { Left = 0.25, Right = 0.25, Top = 0.4, Bottom = 0.4, Header = 0.2, Footer = 0.2 });
        worksheet.Append(new PageSetup { Orientation = landscape ? OrientationValues.Landscape : OrientationValues.Portrait, Scale = 100 });
        return worksheet;
    }

    /// <summary>
    /// Height is in points, and CustomHeight makes Excel keep it instead of autofitting.
    /// </summary>
    private static Row NewRow(int row, double height = 18) => new() { RowIndex = (uint)row, Height = height, CustomHeight = true };
    /// <summary>
    /// Inline strings avoid building a shared string table. Preserve keeps leading and trailing
    /// spaces, and null becomes empty text.
    /// </summary>
    private static Cell TextCell(int column, int row, string text, uint style) => new()
    {
        CellReference = $"{ColumnName(column)}{row}",
        DataType = CellValues.InlineString,
        StyleIndex = style,
        InlineString = new InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(text ?? string.Empty) { Space = SpaceProcessingModeValues.Preserve })
    };
    /// <summary>
    /// Stores qualifying values as invariant-culture numbers, so "1,200.50" is written as 1200.5.
    /// Anything else falls back to an inline string with the same style.
    /// </summary>
    private static Cell ValueCell(int column, int row, string text, uint style, bool numericColumn)
    {
        if (numericColumn && IsNumeric(text) && double.TryParse(text.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
            return new Cell { CellReference = $"{ColumnName(column)}{row}", DataType = CellValues.Number, StyleIndex = style, CellValue = new CellValue(number.ToString(CultureInfo.InvariantCulture)) };
        return TextCell(column, row, text, style);
    }

    /// <summary>
    /// Rejects empty, multi-line or spaced text, a leading zero followed by a digit, and commas
    /// outside thousands groups. "007" and "1,5" therefore stay text, while "0.5" and "-1,200" are
    /// numbers.
    /// </summary>
    private static bool IsNumeric(string text)
    {
        var value = text.Trim();
        return value.Length > 0
            && !value.Contains('\n')
            && !value.Contains(' ')
            && (value.Length <= 1 || value[0] != '0' || !char.IsDigit(value[1]))
            && CommasGroupThousands(value)
            && double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// A comma counts only as a thousands separator in groups of three, so "1,200" is a number and
    /// the decimal comma of "1,5" keeps the text. Text without a comma passes.
    /// </summary>
    internal static bool CommasGroupThousands(string value) =>
        !value.Contains(',') || System.Text.RegularExpressions.Regex.IsMatch(value, @"^[+-]?\d{1,3}(,\d{3})+(\.\d*)?$");

    /// <summary>
    /// Converts a 1-based index to bijective base-26 letters: 1 gives A, 26 gives Z, and 28 gives
    /// AB, since 27 % 26 is B and then 0 is A. Zero or less yields an empty string.
    /// </summary>
    private static string ColumnName(int number)
    {
        var result = string.Empty;
        for (; number > 0; number /= 26)
        {
            number--;
            result = (char)('A' + number % 26) + result;
        }
        return result;
    }

    /// <summary>
    /// Font ids are 0: 10pt, 1: 9.5pt, 2: 15pt bold, 3: 10pt bold and 4: 9.5pt, and border 1 is a
    /// medium black box. The formats are 1 body left, 2 title, 3 bordered bold header, 4 bordered
    /// left data, 5 bordered centered number without wrap, and 6 bold centered text. Fills 0 and 1
    /// are the none and gray125 entries that Excel expects first.
    /// </summary>
    private static void WriteStyles(WorkbookStylesPart part)
    {
        var fonts = new Fonts(CreateFont(10), CreateFont(9.5), CreateFont(15, true), CreateFont(10, true), CreateFont(9.5));
        var fills = new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 }), new Fill(new PatternFill(new ForegroundColor { Rgb = "FFF2F4F7" }, new BackgroundColor { Indexed = 64 }) { PatternType = PatternValues.Solid }));
        var borders = new Borders(new Border(), new Border(CreateBorder<LeftBorder>(), CreateBorder<RightBorder>(), CreateBorder<TopBorder>(), CreateBorder<BottomBorder>(), new DiagonalBorder()));
        var formats = new CellFormats(new CellFormat(), CreateCellFormat(1, 0, 0, HorizontalAlignmentValues.Left, true), CreateCellFormat(2, 0, 0, HorizontalAlignmentValues.Center, true), CreateCellFormat(3, 0, 1, HorizontalAlignmentValues.Center, true), CreateCellFormat(4, 0, 1, HorizontalAlignmentValues.Left, true), CreateCellFormat(4, 0, 1, HorizontalAlignmentValues.Center, false), CreateCellFormat(3, 0, 0, HorizontalAlignmentValues.Center, true));
        // Each collection's Count attribute is set from its actual child count so it matches the
        // elements written.
        fonts.Count = (uint)fonts.ChildElements.Count;
        fills.Count = (uint)fills.ChildElements.Count;
        borders.Count = (uint)borders.ChildElements.Count;
        formats.Count = (uint)formats.ChildElements.Count;
        part.Stylesheet = new Stylesheet(fonts, fills, borders, new CellStyleFormats(new CellFormat()) { Count = 1 }, formats,
            new CellStyles(new DocumentFormat.OpenXml.Spreadsheet.CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 },
            new DifferentialFormats { Count = 0 }, new TableStyles { Count = 0, DefaultTableStyle = "TableStyleMedium2", DefaultPivotStyle = "PivotStyleLight16" });
        part.Stylesheet.Save();
    }

    /// <summary>
    /// Every font is Arial, with Bold added only when requested.
    /// </summary>
    internal static Font CreateFont(double size, bool bold = false)
    {
        var font = new Font();
        if (bold) font.Append(new Bold());
        font.Append(new FontSize { Val = size }, new FontName { Val = "Arial" });
        return font;
    }
    /// <summary>
    /// Builds one side of the medium black border used by border id 1.
    /// </summary>
    internal static T CreateBorder<T>() where T : BorderPropertiesType, new() => new() { Style = BorderStyleValues.Medium, Color = new Color { Rgb = "FF000000" } };
    /// <summary>
    /// Apply flags are set for fill and border only when a non-default entry is referenced.
    /// Alignment always centers vertically.
    /// </summary>
    internal static CellFormat CreateCellFormat(uint font, uint fill, uint border, HorizontalAlignmentValues horizontal, bool wrap) => new()
    {
        FontId = font,
        FillId = fill,
        BorderId = border,
        ApplyFont = true,
        ApplyFill = fill != 0,
        ApplyBorder = border != 0,
        ApplyAlignment = true,
        Alignment = new Alignment { Horizontal = horizontal, Vertical = VerticalAlignmentValues.Center, WrapText = wrap, ShrinkToFit = false }
    };
    private sealed record CellData(string Text);
    /// <summary>
    /// Bounds is the detected table, used for column widths and metadata zones. Rows comes from
    /// ExtractTable, so every row has the same cell count and the first row's count serves as the
    /// column count.
    /// </summary>
    private sealed record TableData(ExcelTable Bounds, IReadOnlyList<IReadOnlyList<CellData>> Rows)
    {
        public int ColumnCount => Rows[0].Count;
    }
    /// <summary>
    /// The seven text pieces placed by WriteMetadata: three title zones and two label/value pairs.
    /// </summary>
    private sealed record Metadata(string TopLeft, string TopCenter, string TopRight, string BottomLeftLabel, string BottomLeftValue, string BottomRightLabel, string BottomRightValue);
}
