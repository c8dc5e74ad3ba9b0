/*
 * Turns a list of laid-out pages into an .xlsx workbook with the Open XML SDK, after first letting
 * ExcelStructuredWorkbookWriter try. When that writer declines and more than one worksheet is
 * wanted, each page becomes its own worksheet: a fine grid of narrow columns and short rows onto
 * which positions, given as fractions of the page, are scaled. WritePage turns table cell
 * rectangles into merged, bordered and filled cells. It passes the words no table took to
 * CreateChunks, and AddDrawings places the resulting blocks as text boxes and the page images as
 * pictures over the grid. One StyleCatalog is shared by every worksheet, and its Save runs once
 * after all pages because every cell's StyleIndex points into its lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace ZalsaRia.Excel;

internal static class ExcelWorkbookWriter
{
    /// <summary>
    /// When TryWrite returns true the file is finished and nothing more is written here. Otherwise
    /// SingleWorksheet goes to WriteSimpleCombined, and any other mode gets one worksheet per page
    /// below. Sheets are named and numbered from their 1-based position, so three pages give "Page
    /// 1" to "Page 3" with SheetId 1 to 3.
    /// </summary>
    public static void Write(
        IReadOnlyList<ExcelPageLayout> pages,
        string path,
        ExcelWorksheetMode mode = ExcelWorksheetMode.OneWorksheetPerPage)
    {
        if (ExcelStructuredWorkbookWriter.TryWrite(pages, path, mode))
            return;

        if (mode == ExcelWorksheetMode.SingleWorksheet)
        {
            ExcelStructuredWorkbookWriter.WriteSimpleCombined(pages, path);
            return;
        }

        // Disposing the document at the end of the method closes the package at path; the Save
        // calls below serialise the workbook and style parts before that happens.
        using var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        workbookPart.Workbook = new Workbook(new BookViews(new WorkbookView()));
        // Created before the page loop so that every worksheet reuses the same font, fill, border
        // and format indices.
        var styles = new StyleCatalog(workbookPart.AddNewPart<WorkbookStylesPart>());
        var sheets = workbookPart.Workbook.AppendChild(new Sheets());

        for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            WritePage(worksheetPart, pages[pageIndex], styles);
            sheets.Append(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = (uint)(pageIndex + 1),
                Name = $"Page {pageIndex + 1}"
            });
        }

        // Saved only after the loop, because the stylesheet must hold every format that any page's
        // cells point to through StyleIndex.
        styles.Save();
        workbookPart.Workbook.Save();
    }

    /// <summary>
    /// Builds the stylesheet step by step. Each Open XML list is indexed by position, and each
    /// dictionary maps a value key to that position, so asking twice for the same look returns the
    /// same index instead of appending a copy. An index is taken as the child count minus one right
    /// after appending, so entries may only ever be appended, never removed or reordered.
    /// </summary>
    private sealed class StyleCatalog
    {
        private readonly WorkbookStylesPart _part;
        private readonly Fonts _fonts = new();
        private readonly Fills _fills = new();
        private readonly Borders _borders = new();
        private readonly CellFormats _formats = new();
        /// <summary>
        /// Keys: fonts by family|size|bold|italic|colour, fills by hex colour with the empty string
        /// for no fill, borders by the four-bit edge mask, and formats by font|fill|border ids plus
        /// the wrap and centred flags.
        /// </summary>
        private readonly Dictionary<string, uint> _fontIds = new();
        private readonly Dictionary<string, uint> _fillIds = new();
        private readonly Dictionary<int, uint> _borderIds = new();
        private readonly Dictionary<string, uint> _styleIds = new();

        public StyleCatalog(WorkbookStylesPart part)
        {
            _part = part;
            _fonts.Append(new Font(
                new FontSize { Val = 10 },
                new Color { Rgb = "FF000000" },
                new FontName { Val = "Arial" }));
            // Fill 0 (none) and fill 1 (gray125) are the two reserved entries SpreadsheetML
            // expects first, so solid fills added later start at index 2.
            _fills.Append(new Fill(new PatternFill { PatternType = PatternValues.None }));
            _fills.Append(new Fill(new PatternFill { PatternType = PatternValues.Gray125 }));
            _borders.Append(new Border(
                new LeftBorder(),
                new RightBorder(),
                new TopBorder(),
                new BottomBorder(),
                new DiagonalBorder()));
            // Seeds the caches so that the default font (Arial 10, black, plain) and the empty
            // border mask resolve to the index-0 entries appended above instead of getting
            // duplicates.
            _fontIds["Arial|10|False|False|000000"] = 0;
            _borderIds[0] = 0;
            // Format 0 is the default that blank cells take, with the default font, fill and
            // border.
            _formats.Append(new CellFormat { FontId = 0, FillId = 0, BorderId = 0 });
        }

        /// <summary>
        /// Resolves a font, a fill and a border index in turn, appending each only when its key is
        /// new, and then a cell format over those three ids plus wrap and centring. It returns that
        /// format's position in cellXfs. Font size is rounded to the nearest half point, so 10.3
        /// and 10.4 both become 10.5 and share one font.
        /// </summary>
        public uint GetStyle(ExcelText source, int borderMask, string? fill, bool wrap, bool centered)
        {
            var fontKey = $"{source.FontFamily}|{Math.Round(source.FontSize * 2) / 2}|{source.Bold}|{source.Italic}|{source.ColorHex}";
            if (!_fontIds.TryGetValue(fontKey, out var fontId))
            {
                var font = new Font();
                if (source.Bold)
                    font.Append(new Bold());
                if (source.Italic)
                    font.Append(new Italic());

                font.Append(new FontSize { Val = Math.Round(source.FontSize * 2) / 2 });
                // ColorHex is used as six hex digits; the FF prefix makes it an opaque ARGB value.
                font.Append(new Color { Rgb = "FF" + source.ColorHex });
                font.Append(new FontName { Val = source.FontFamily });
                _fonts.Append(font);
                fontId = (uint)_fonts.ChildElements.Count - 1;
                _fontIds[fontKey] = fontId;
            }

            // A null fill is cached under the empty key and mapped to fill 0, so cells without a
            // fill never add a Fill element.
            var fillKey = fill ?? string.Empty;
            if (!_fillIds.TryGetValue(fillKey, out var fillId))
            {
                if (fill is null)
                {
                    fillId = 0;
                }
                else
                {
                    // In a solid pattern fill the foreground colour is the one that shows.
                    _fills.Append(new Fill(new PatternFill(
                        new ForegroundColor { Rgb = "FF" + fill },
                        new BackgroundColor { Indexed = 64 })
                    {
                        PatternType = PatternValues.Solid
                    }));
                    fillId = (uint)_fills.ChildElements.Count - 1;
                }
                _fillIds[fillKey] = fillId;
            }

            // Each distinct mask gets its own Border. Bit 1 is left, 2 right, 4 top and 8 bottom,
            // so a one-cell table box has mask 15 and the top-left cell of a larger box has mask
            // 5.
            if (!_borderIds.TryGetValue(borderMask, out var borderId))
            {
                _borders.Append(new Border(
                    Left(borderMask),
                    Right(borderMask),
                    Top(borderMask),
                    Bottom(borderMask),
                    new DiagonalBorder()));
                borderId = (uint)_borders.ChildElements.Count - 1;
                _borderIds[borderMask] = borderId;
            }

            var key = $"{fontId}|{fillId}|{borderId}|{wrap}|{centered}";
            if (_styleIds.TryGetValue(key, out var id))
                return id;

            // ApplyFill and ApplyBorder are set only when they differ from the defaults. Bordered
            // cells get a one-level indent so text stays off the gray edge, and every format is
            // centred vertically.
            var format = new CellFormat
            {
                FontId = fontId,
                FillId = fillId,
                BorderId = borderId,
                ApplyFont = true,
                ApplyFill = fillId != 0,
                ApplyBorder = borderMask != 0,
                ApplyAlignment = true,
                Alignment = new Alignment
                {
                    Horizontal = centered ? HorizontalAlignmentValues.Center : HorizontalAlignmentValues.Left,
                    Vertical = VerticalAlignmentValues.Center,
                    WrapText = wrap,
                    ShrinkToFit = false,
                    Indent = (uint)(borderMask == 0 ? 0 : 1)
                }
            };
            _formats.Append(format);
            id = (uint)_formats.ChildElements.Count - 1;
            _styleIds[key] = id;
            return id;
        }

        /// <summary>
        /// Writes each Count attribute from the actual child count, then builds the stylesheet with
        /// its children in schema order: fonts, fills, borders, cellStyleXfs, cellXfs, cellStyles,
        /// dxfs and tableStyles. It must run after the last GetStyle call, since the counts are
        /// taken here.
        /// </summary>
        public void Save()
        {
            _fonts.Count = (uint)_fonts.ChildElements.Count;
            _fills.Count = (uint)_fills.ChildElements.Count;
            _borders.Count = (uint)_borders.ChildElements.Count;
            _formats.Count = (uint)_formats.ChildElements.Count;
            _part.Stylesheet = new Stylesheet(
                _fonts,
                _fills,
                _borders,
                new CellStyleFormats(new CellFormat()) { Count = 1 },
                _formats,
                new CellStyles(new CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }) { Count = 1 },
                new DifferentialFormats { Count = 0 },
                new TableStyles { Count = 0, DefaultTableStyle = "TableStyleMedium2", DefaultPivotStyle = "PivotStyleLight16" });
            _part.Stylesheet.Save();
        }

        /// <summary>
        /// Every drawn edge is a thin line in this one gray.
        /// </summary>
        private static Color Gray() => new() { Rgb = "FF6B7280" };

        /// <summary>
        /// Left, Right, Top and Bottom each test one bit of the mask (1, 2, 4, 8) and return an
        /// empty edge, which draws nothing, when that bit is clear.
        /// </summary>
        private static LeftBorder Left(int borderMask)
        {
            var border = new LeftBorder();
            if ((borderMask & 1) != 0)
            {
                border.Style = BorderStyleValues.Thin;
                border.Append(Gray());
            }
            return border;
        }

        private static RightBorder Right(int borderMask)
        {
            var border = new RightBorder();
            if ((borderMask & 2) != 0)
            {
                border.Style = BorderStyleValues.Thin;
                border.Append(Gray());
            }
            return border;
        }

        private static TopBorder Top(int borderMask)
        {
            var border = new TopBorder();
            if ((borderMask & 4) != 0)
            {
                border.Style = BorderStyleValues.Thin;
                border.Append(Gray());
            }
            return border;
        }

        private static BottomBorder Bottom(int borderMask)
        {
            var border = new BottomBorder();
            if ((borderMask & 8) != 0)
            {
                border.Style = BorderStyleValues.Thin;
                border.Append(Gray());
            }
            return border;
        }
    }

    /// <summary>
    /// Lays one page onto a grid: the column count is the width divided by 5.25 and the row count
    /// the height divided by 4.5, rounded up and clamped to 80–200 and 80–260. A 612 by 792 page
    /// gives 117 columns and 176 rows, with rows 4.5 high and columns 612 / 117 / 1.85 ≈ 2.83 wide.
    /// Fractional layout positions are multiplied by these counts to pick cells.
    /// </summary>
    private static void WritePage(WorksheetPart part, ExcelPageLayout page, StyleCatalog styles)
    {
        var columnCount = Math.Clamp((int)Math.Ceiling(page.Width / 5.25), 80, 200);
        var rowCount = Math.Clamp((int)Math.Ceiling(page.Height / 4.5), 80, 260);
        // Page units per column are scaled down by 1.85 to get the column width, and never go
        // below 0.75.
        var columnWidth = Math.Max(0.75, page.Width / columnCount / 1.85);
        var rowHeight = page.Height / rowCount;

        // Sorted so that SheetData gets rows in ascending RowIndex order, as SpreadsheetML
        // requires. Rows are created lazily, so only rows that receive a cell are written.
        var rows = new SortedDictionary<int, Row>();
        var occupied = new HashSet<(int Row, int Column)>();
        // Words placed into any table cell; they are left out of the floating text boxes later, so
        // each word appears only once.
        var consumedWords = new HashSet<ExcelText>();
        var merges = new List<MergeCell>();

        // Returns the row for a 1-based index and creates it with the uniform custom height on
        // first use. Because the same instance stays in rows, later height changes on it are kept.
        Row GetRow(int index)
        {
            if (rows.TryGetValue(index, out var existing))
                return existing;
            var row = new Row
            {
                RowIndex = (uint)index,
                Height = rowHeight,
                CustomHeight = true
            };
            rows[index] = row;
            return row;
        }

        // Writes a block from (rowIndex, columnIndex) to (endRow, endColumn), 1-based and
        // inclusive, and merges it when it spans more than one cell. Blank text is dropped unless
        // it is a table cell, so empty table cells still get their borders and fill. Only the
        // top-left cell carries the value; the other cells exist only when they carry an edge or a
        // fill, so borders and colour show across the merge.
        void AddCell(
            int rowIndex,
            int columnIndex,
            int endRow,
            int endColumn,
            string text,
            ExcelText styleSource,
            bool tableCell,
            string? fill)
        {
            if (string.IsNullOrWhiteSpace(text) && !tableCell)
                return;

            // The clamps keep the block on the grid and stop the end from coming before the start;
            // a requested column span of 5 to 3 becomes 5 to 5.
            rowIndex = Math.Clamp(rowIndex, 1, rowCount);
            columnIndex = Math.Clamp(columnIndex, 1, columnCount);
            endRow = Math.Clamp(Math.Max(rowIndex, endRow), rowIndex, rowCount);
            endColumn = Math.Clamp(Math.Max(columnIndex, endColumn), columnIndex, columnCount);

            for (var row = rowIndex; row <= endRow; row++)
            {
                for (var column = columnIndex; column <= endColumn; column++)
                {
                    var borderMask = 0;
                    if (tableCell)
                    {
                        if (column == columnIndex) borderMask |= 1;
                        if (column == endColumn) borderMask |= 2;
                        if (row == rowIndex) borderMask |= 4;
                        if (row == endRow) borderMask |= 8;
                    }
                    bool isOrigin = row == rowIndex && column == columnIndex;

                    if (!isOrigin && borderMask == 0 && fill is null)
                    {
                        occupied.Add((row, column));
                        continue;
                    }

                    var reference = CellReference(column, row);
                    var targetRow = GetRow(row);
                    // Where two blocks overlap, the block written first keeps the cell and the
                    // later one skips it.
                    if (targetRow.Elements<Cell>().Any(existing => existing.CellReference?.Value == reference))
                    {
                        occupied.Add((row, column));
                        continue;
                    }

                    // Wrapping is turned on only at the top-left cell, and only for table cells or
                    // multi-line text. Centring applies only to table text of 24 characters or
                    // fewer, so longer cell text stays left aligned.
                    var cell = new Cell
                    {
                        CellReference = reference,
                        StyleIndex = styles.GetStyle(
                            styleSource,
                            borderMask,
                            fill,
                            isOrigin && (tableCell || text.Contains('\n')),
                            isOrigin && tableCell && text.Length <= 24)
                    };

                    // Text that looks numeric is stored as a number and written back with the
                    // invariant culture, so the decimal separator is always a dot.
                    if (isOrigin && TryNumber(text, out var number))
                    {
                        cell.DataType = CellValues.Number;
                        cell.CellValue = new CellValue(number.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (isOrigin && !string.IsNullOrWhiteSpace(text))
                    {
                        // Inline strings avoid creating a large shared string
                        // table and keep each worksheet independently inspectable.
                        cell.DataType = CellValues.InlineString;
                        cell.InlineString = new InlineString(new Text(text)
                        {
                            Space = SpaceProcessingModeValues.Preserve
                        });
                    }

                    // InsertCell keeps cells in column order within the row, which matters because
                    // blocks can fill cells of one row in any order.
                    InsertCell(targetRow, cell, column);
                    occupied.Add((row, column));
                }
            }

            // A one-cell block gets no merge entry. Rows 18–35 by columns 30–58 become the range
            // AD18:BF35.
            if (endRow > rowIndex || endColumn > columnIndex)
            {
                merges.Add(new MergeCell
                {
                    Reference = CellReference(columnIndex, rowIndex) + ":" + CellReference(endColumn, endRow)
                });
            }
        }

        // Each table gives its column and row boundaries as positions. Every pair of adjacent
        // boundaries bounds one cell, so n boundaries give n − 1 cells along that axis, and fewer
        // than two give none.
        foreach (var table in page.Tables)
        {
            for (var rowBoundary = 0; rowBoundary < table.Rows.Count - 1; rowBoundary++)
            {
                for (var columnBoundary = 0; columnBoundary < table.Columns.Count - 1; columnBoundary++)
                {
                    var left = table.Columns[columnBoundary];
                    var right = table.Columns[columnBoundary + 1];
                    var top = table.Rows[rowBoundary];
                    var bottom = table.Rows[rowBoundary + 1];

                    // A word belongs to the cell when its centre lies inside the rectangle widened
                    // by 0.0015 on each side. The matching words are ordered top to bottom, then
                    // left to right.
                    var inside = page.Text
                        .Where(item =>
                        {
                            var x = item.X + item.Width / 2;
                            var y = item.Y + item.Height / 2;
                            return x >= left - 0.0015 && x <= right + 0.0015 &&
                                   y >= top - 0.0015 && y <= bottom + 0.0015;
                        })
                        .OrderBy(item => item.Y)
                        .ThenBy(item => item.X)
                        .ToArray();
                    foreach (var item in inside)
                        consumedWords.Add(item);

                    // Boundaries map to grid positions by flooring. With 117 columns, left 0.25
                    // and right 0.5 give columns 30 to 58 (floor 29.25 + 1 and floor 58.5), so
                    // neighbouring cells share no column. The clamps keep each range at least one
                    // cell wide.
                    var firstColumn = Math.Clamp((int)Math.Floor(left * columnCount) + 1, 1, columnCount);
                    var lastColumn = Math.Clamp((int)Math.Floor(right * columnCount), firstColumn, columnCount);
                    var firstRow = Math.Clamp((int)Math.Floor(top * rowCount) + 1, 1, rowCount);
                    var lastRow = Math.Clamp((int)Math.Floor(bottom * rowCount), firstRow, rowCount);
                    var text = inside.Length == 0 ? string.Empty : JoinWords(inside);
                    // The background colour is taken from the rendered page pixels, not from the
                    // layout data.
                    var fill = SampleFill(page, left, top, right, bottom);
                    // An empty cell gets a plain black Arial 8 style spanning the rectangle,
                    // because DominantStyle needs at least one word.
                    var style = inside.Length == 0
                        ? new ExcelText(string.Empty, left, top, right - left, bottom - top, "Arial", 8, false, false, "000000")
                        : DominantStyle(inside);
                    AddCell(firstRow, firstColumn, lastRow, lastColumn, text, style, true, fill);
                    // Only single-row cells are grown. The wanted height is font size × 1.28 per
                    // text line, at least one grid row and at most three. Eight-point text on two
                    // lines asks for 20.48, which is capped at 13.5 when rows are 4.5 high, and
                    // the row keeps the largest value any of its cells asked for.
                    if (inside.Length > 0 && lastRow == firstRow)
                    {
                        var textHeight = Math.Max(
                            rowHeight,
                            style.FontSize * 1.28 * Math.Max(1, text.Count(c => c == '\n') + 1));
                        var currentHeight = GetRow(firstRow).Height?.Value ?? rowHeight;
                        GetRow(firstRow).Height = Math.Max(currentHeight, Math.Min(textHeight, rowHeight * 3));
                    }
                }
            }
        }

        // Words not taken by any table are grouped into chunks for text boxes. SheetData is built
        // only after the table loop, so it holds every row that GetRow created.
        var chunks = CreateChunks(page.Text.Where(item => !consumedWords.Contains(item)).ToArray());
        var sheetData = new SheetData(rows.Values);

        // Children are added in the order the worksheet schema requires: dimension, views, format
        // properties, columns and sheet data, then merges, margins, page setup, and finally the
        // drawing that AddDrawings appends. These Append calls must keep this order.
        var worksheet = new Worksheet(
            new SheetDimension { Reference = $"A1:{CellReference(columnCount, rowCount)}" },
            new SheetViews(new SheetView
            {
                WorkbookViewId = 0,
                ShowGridLines = false,
                ZoomScale = 100,
                ZoomScaleNormal = 100
            }),
            new SheetFormatProperties { DefaultRowHeight = rowHeight },
            new Columns(new Column
            {
                Min = 1,
                Max = (uint)columnCount,
                Width = columnWidth,
                CustomWidth = true
            }),
            sheetData);
        part.Worksheet = worksheet;

        if (merges.Count > 0)
            part.Worksheet.Append(new MergeCells(merges));

        part.Worksheet.Append(new PageMargins
        {
            Left = 0,
            Right = 0,
            Top = 0,
            Bottom = 0,
            Header = 0,
            Footer = 0
        });
        // Fits the whole grid on one printed page, in landscape when the page is wider than it is
        // tall.
        part.Worksheet.Append(new PageSetup
        {
            Orientation = page.Width > page.Height ? OrientationValues.Landscape : OrientationValues.Portrait,
            FitToWidth = 1,
            FitToHeight = 1
        });

        // Comes after PageSetup because it appends the Drawing element at the end of the
        // worksheet.
        AddDrawings(part, page.Images, chunks, columnCount, rowCount);
        part.Worksheet.Save();
    }

    /// <summary>
    /// Splits free words into text blocks in two passes. First, each word, taken by bottom edge and
    /// then by x, joins the most recently created line whose median bottom edge is within 0.004
    /// (0.03 for punctuation-only tokens); otherwise it starts a new line. Then each line is read
    /// left to right and cut wherever the gap to the previous word is larger than a threshold, and
    /// each run becomes one ExcelText through Combine.
    /// </summary>
    private static IReadOnlyList<ExcelText> CreateChunks(IReadOnlyList<ExcelText> words)
    {
        // Merges words into one ExcelText with the dominant style, the text from JoinWords, and
        // the bounding box of all the words.
        static ExcelText Combine(IReadOnlyList<ExcelText> items)
        {
            var style = DominantStyle(items);
            var left = items.Min(item => item.X);
            var top = items.Min(item => item.Y);
            var right = items.Max(item => item.X + item.Width);
            var bottom = items.Max(item => item.Y + item.Height);
            return style with
            {
                Text = JoinWords(items),
                X = left,
                Y = top,
                Width = right - left,
                Height = bottom - top
            };
        }

        var lines = new List<List<ExcelText>>();
        foreach (var word in words.OrderBy(word => word.Y + word.Height).ThenBy(word => word.X))
        {
            var baseline = word.Y + word.Height;
            var line = lines.LastOrDefault(candidate =>
            {
                // Median of the line's bottom edges; for an even count it takes the upper middle
                // element, index 2 of 4.
                var reference = candidate
                    .Select(item => item.Y + item.Height)
                    .Order().ToArray()[candidate.Count / 2];
                var tolerance = IsPunctuationToken(word.Text) ? 0.03 : 0.004;
                return Math.Abs(baseline - reference) <= tolerance;
            });
            if (line is null)
            {
                line = [];
                lines.Add(line);
            }
            line.Add(word);
        }

        var chunks = new List<ExcelText>();
        foreach (var line in lines)
        {
            var current = new List<ExcelText>();
            foreach (var word in line.OrderBy(word => word.X))
            {
                if (current.Count > 0)
                {
                    var previous = current[^1];
                    // Math.Max(1, length) avoids dividing by zero for a word with empty text.
                    var previousCharacter = previous.Width / Math.Max(1, previous.Text.Length);
                    var gap = word.X - previous.X - previous.Width;
                    // The threshold grows with the previous word's average character width and
                    // with the taller height, and is never below 0.010. A five-character word 0.05
                    // wide beside text 0.012 high gives 0.01 × 2.8 + 0.012 × 0.18 ≈ 0.0302.
                    var threshold = Math.Max(0.010, previousCharacter * 2.8 + Math.Max(word.Height, previous.Height) * 0.18);
                    if (gap > threshold)
                    {
                        chunks.Add(Combine(current));
                        current.Clear();
                    }
                }
                current.Add(word);
            }
            if (current.Count > 0)
                chunks.Add(Combine(current));
        }
        return chunks;
    }

    /// <summary>
    /// Rebuilds reading order. Words sorted by top, then left, join the latest line whose average
    /// vertical centre is within max(0.003, 0.6 × word height) of the word's centre, or within 0.03
    /// for punctuation-only tokens. Each line is its trimmed words joined by single spaces, and
    /// lines are joined with '\n', which makes AddCell turn on wrapping.
    /// </summary>
    private static string JoinWords(IReadOnlyList<ExcelText> words)
    {
        var lines = new List<List<ExcelText>>();
        foreach (var word in words.OrderBy(word => word.Y).ThenBy(word => word.X))
        {
            var line = lines.LastOrDefault(candidate =>
                Math.Abs(candidate.Average(item => item.Y + item.Height / 2) - (word.Y + word.Height / 2)) <=
                (IsPunctuationToken(word.Text) ? 0.03 : Math.Max(0.003, word.Height * 0.6)));
            if (line is null)
            {
                line = [];
                lines.Add(line);
            }
            line.Add(word);
        }

        return string.Join('\n', lines.Select(line => string.Join(' ',
            line.OrderBy(word => word.X).Select(word => word.Text.Trim())).Trim()));
    }

    /// <summary>
    /// True only for non-empty text made entirely of punctuation or symbol characters, such as "."
    /// or "-"; whitespace alone gives false.
    /// </summary>
    private static bool IsPunctuationToken(string text)
    {
        var value = text.Trim();
        return value.Length > 0 && value.All(character => char.IsPunctuation(character) || char.IsSymbol(character));
    }

    /// <summary>
    /// Groups words by font, half-point-rounded size, bold, italic and colour, weighs each group by
    /// its total character count (at least 1 per word), and returns the first word of the heaviest
    /// group. Ties go to the group seen first. An empty list throws, so both callers pass at least
    /// one word.
    /// </summary>
    private static ExcelText DominantStyle(IReadOnlyList<ExcelText> words)
    {
        return words
            .GroupBy(word => (
                word.FontFamily,
                Math.Round(word.FontSize * 2) / 2,
                word.Bold,
                word.Italic,
                word.ColorHex))
            .OrderByDescending(group => group.Sum(word => Math.Max(1, word.Text.Length)))
            .Select(group => group.First())
            .First();
    }

    /// <summary>
    /// Estimates a cell's background from a 5 × 5 grid of samples kept away from the edges (12–88 %
    /// across, 15–85 % down), which avoids the cell borders. Returns six hex digits in RRGGBB
    /// order, or null when the result is close to white, so white cells get no fill.
    /// </summary>
    private static string? SampleFill(
        ExcelPageLayout page,
        double left,
        double top,
        double right,
        double bottom)
    {
        var colors = new List<(byte Red, byte Green, byte Blue)>();
        foreach (var horizontal in new[] { 0.12, 0.31, 0.50, 0.69, 0.88 })
        {
            foreach (var vertical in new[] { 0.15, 0.32, 0.50, 0.68, 0.85 })
            {
                var column = Math.Clamp(
                    (int)Math.Round((left + (right - left) * horizontal) * page.Rendered.Width),
                    0,
                    page.Rendered.Width - 1);
                var row = Math.Clamp(
                    (int)Math.Round((top + (bottom - top) * vertical) * page.Rendered.Height),
                    0,
                    page.Rendered.Height - 1);
                // Each pixel is read as four bytes in blue, green, red, alpha order, with Stride
                // bytes per row.
                var offset = row * page.Rendered.Stride + column * 4;
                var alpha = page.Rendered.Pixels[offset + 3];
                // Blends the pixel over white. Alpha 255 keeps the channel and alpha 0 gives 255;
                // channel 0 at alpha 128 gives (0 + 255 × 127 + 127) / 255 = 127.
                byte Composite(byte channel) => (byte)((channel * alpha + 255 * (255 - alpha) + 127) / 255);
                colors.Add((
                    Composite(page.Rendered.Pixels[offset + 2]),
                    Composite(page.Rendered.Pixels[offset + 1]),
                    Composite(page.Rendered.Pixels[offset])));
            }
        }

        if (colors.Count == 0)
            return null;
        // Ignore isolated dark glyph/border samples while still recognising
        // dark-filled table cells when most of the sampled area is dark.
        var darkSamples = colors.Count(color => color.Red < 48 && color.Green < 48 && color.Blue < 48);
        // With 25 samples, dark ones are dropped unless there are at least 18 of them. At least 8
        // samples always remain, so the grouping below always has input.
        if (darkSamples < colors.Count * 0.7)
            colors.RemoveAll(color => color.Red < 48 && color.Green < 48 && color.Blue < 48);

        // Colours are grouped into buckets by each channel divided by 24, so 240 and 250 both fall
        // in bucket 10. The most common bucket wins, with ties going to the first one seen, and
        // its members are averaged and truncated to a byte.
        var dominant = colors
            .GroupBy(color => (color.Red / 24, color.Green / 24, color.Blue / 24))
            .OrderByDescending(group => group.Count())
            .First()
            .ToArray();
        byte Average(Func<(byte Red, byte Green, byte Blue), int> selector) =>
            (byte)dominant.Average(selector);
        var red = Average(color => color.Red);
        var green = Average(color => color.Green);
        var blue = Average(color => color.Blue);
        // A colour with every channel above 244 counts as white, which means no fill.
        if (red > 244 && green > 244 && blue > 244)
            return null;

        return $"{red:X2}{green:X2}{blue:X2}";
    }

    /// <summary>
    /// Accepts an optional sign, a decimal point and thousands commas in the invariant culture, so
    /// exponents, currency signs and percent signs stay text. "0.5" passes the leading-zero check
    /// because its second character is not a digit, and "-1,234.5" becomes -1234.5 when
    /// CommasGroupThousands accepts it.
    /// </summary>
    private static bool TryNumber(string text, out double value)
    {
        value = 0;
        var trimmed = text.Trim();
        // Text with a leading zero followed by a digit, such as "007", stays as text so the zeros
        // are not lost. Multi-word or multi-line text also stays as text, and so does a comma that
        // does not group thousands, such as the decimal comma of "1,5".
        if (trimmed.Length == 0 || trimmed.Contains('\n') || trimmed.Contains(' ') || (trimmed.Length > 1 && trimmed[0] == '0' && char.IsDigit(trimmed[1]))
            || !ExcelStructuredWorkbookWriter.CommasGroupThousands(trimmed))
            return false;
        return double.TryParse(
            trimmed,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Adds one drawing part holding pictures and text boxes, each anchored between two cell
    /// corners whose markers are zero-based, unlike cell references. In input order, at most 180
    /// images with width × height of at least 0.00004 and at most 500 non-blank chunks are placed;
    /// if neither is left, no drawing part is created. One id counter runs across both loops, so
    /// each object on the sheet gets a different id starting at 1.
    /// </summary>
    private static void AddDrawings(
        WorksheetPart worksheetPart,
        IReadOnlyList<ExcelImage> images,
        IReadOnlyList<ExcelText> text,
        int columnCount,
        int rowCount)
    {
        var visibleImages = images.Where(image => image.Width * image.Height >= 0.00004).Take(180).ToArray();
        var visibleText = text.Where(item => !string.IsNullOrWhiteSpace(item.Text)).Take(500).ToArray();
        if (visibleImages.Length == 0 && visibleText.Length == 0)
            return;

        var drawingsPart = worksheetPart.AddNewPart<DrawingsPart>();
        drawingsPart.WorksheetDrawing = new Xdr.WorksheetDrawing();

        uint id = 1;
        foreach (var image in visibleImages)
        {
            // Small foreground images (at most 0.15 by 0.15 and 0.02 in area) differ only in name
            // and description; they are placed the same way.
            var embeddedTextIcon = image.IsForegroundObject && image.Width <= 0.15 && image.Height <= 0.15 && image.Width * image.Height <= 0.02;
            var imagePart = drawingsPart.AddImagePart(ImagePartType.Png);
            using (var stream = new MemoryStream(image.PngBytes))
                imagePart.FeedData(stream);
            var relationshipId = drawingsPart.GetIdOfPart(imagePart);

            // The anchor starts at the cell holding the image's top-left corner and ends on the
            // boundary after its far edge, at least one cell on each axis. X 0.1 and width 0.2
            // with 117 columns give columns 11 to 36.
            var column = Math.Clamp((int)Math.Floor(image.X * columnCount), 0, columnCount - 1);
            var row = Math.Clamp((int)Math.Floor(image.Y * rowCount), 0, rowCount - 1);
            var endColumn = Math.Clamp((int)Math.Ceiling((image.X + image.Width) * columnCount), column + 1, columnCount);
            var endRow = Math.Clamp((int)Math.Ceiling((image.Y + image.Height) * rowCount), row + 1, rowCount);

            var picture = new Xdr.Picture(
                new Xdr.NonVisualPictureProperties(
                    new Xdr.NonVisualDrawingProperties
                    {
                        Id = id,
                        Name = embeddedTextIcon ? $"Editable PDF icon {id}" : $"PDF image {id}",
                        Description = embeddedTextIcon
                            ? "PDF icon extracted as an independently selectable object."
                            : "PDF image or graphic extracted as an independently selectable object."
                    },
                    new Xdr.NonVisualPictureDrawingProperties(new A.PictureLocks { NoChangeAspect = true })),
                new Xdr.BlipFill(
                    new A.Blip { Embed = relationshipId },
                    new A.Stretch(new A.FillRectangle())),
                new Xdr.ShapeProperties(
                    new A.Transform2D(),
                    new A.PresetGeometry(new A.AdjustValueList())
                    {
                        Preset = A.ShapeTypeValues.Rectangle
                    }));

            drawingsPart.WorksheetDrawing.Append(new Xdr.TwoCellAnchor(
                new Xdr.FromMarker(new Xdr.ColumnId(column.ToString(CultureInfo.InvariantCulture)), new Xdr.ColumnOffset("0"), new Xdr.RowId(row.ToString(CultureInfo.InvariantCulture)), new Xdr.RowOffset("0")),
                new Xdr.ToMarker(new Xdr.ColumnId(endColumn.ToString(CultureInfo.InvariantCulture)), new Xdr.ColumnOffset("0"), new Xdr.RowId(endRow.ToString(CultureInfo.InvariantCulture)), new Xdr.RowOffset("0")),
                picture,
                new Xdr.ClientData()));
            id++;
        }

        // Drawing text objects provide property-level readback in Excel.
        // They are confined to representative text blocks to respect Excel's
        // shape limit while still exposing editable font colors, bold, and
        // italics without rewriting the PDF as opaque artwork.
        foreach (var item in visibleText)
        {
            var column = Math.Clamp((int)Math.Floor(item.X * columnCount), 0, columnCount - 1);
            var row = Math.Clamp((int)Math.Floor(item.Y * rowCount), 0, rowCount - 1);
            // Each text box is larger than the measured text: 10 % wider plus 0.006, at least 1.45
            // times as tall, and capped at the page edge.
            var endX = Math.Min(1, item.X + item.Width * 1.10 + 0.006);
            var endY = Math.Min(1, item.Y + Math.Max(item.Height * 1.45, item.FontSize * 1.55 / Math.Max(1, rowCount * 4.5)));
            var endColumn = Math.Clamp((int)Math.Ceiling(endX * columnCount), column + 1, columnCount);
            var endRow = Math.Clamp((int)Math.Ceiling(endY * rowCount), row + 1, rowCount);

            // DrawingML sizes are in hundredths of a point, so 10.5 pt becomes 1050; anything
            // under 1 pt is raised to 100.
            var runProperties = new A.RunProperties
            {
                Language = "en-US",
                FontSize = Math.Max(100, (int)Math.Round(item.FontSize * 100)),
                Bold = item.Bold,
                Italic = item.Italic
            };
            runProperties.Append(new A.SolidFill(new A.RgbColorModelHex { Val = item.ColorHex }));
            runProperties.Append(new A.LatinFont { Typeface = item.FontFamily });
            var runText = new A.Text(item.Text);
            // xml:space="preserve" keeps leading and trailing spaces in the chunk text.
            runText.SetAttribute(new OpenXmlAttribute("xml", "space", "http://www.w3.org/XML/1998/namespace", "preserve"));
            var run = new A.Run(runProperties, runText);

            // Zero insets, no wrapping and no autofit keep the text at the top-left of its anchor,
            // as it was laid out.
            var bodyProperties = new A.BodyProperties
            {
                LeftInset = 0,
                TopInset = 0,
                RightInset = 0,
                BottomInset = 0,
                Wrap = A.TextWrappingValues.None,
                Anchor = A.TextAnchoringTypeValues.Top
            };
            bodyProperties.Append(new A.NoAutoFit());

            var shape = new Xdr.Shape(
                new Xdr.NonVisualShapeProperties(
                    new Xdr.NonVisualDrawingProperties { Id = id, Name = $"Editable PDF text {id}" },
                    new Xdr.NonVisualShapeDrawingProperties(new A.ShapeLocks { NoGrouping = true })),
                new Xdr.ShapeProperties(
                    new A.Transform2D(),
                    new A.PresetGeometry(new A.AdjustValueList())
                    {
                        Preset = A.ShapeTypeValues.Rectangle
                    },
                    new A.NoFill(),
                    new A.Outline(new A.NoFill())),
                new Xdr.TextBody(
                    bodyProperties,
                    new A.ListStyle(),
                    new A.Paragraph(
                        new A.ParagraphProperties { Alignment = A.TextAlignmentTypeValues.Left },
                        run,
                        new A.EndParagraphRunProperties { Language = "en-US" })));
            drawingsPart.WorksheetDrawing.Append(new Xdr.TwoCellAnchor(
                new Xdr.FromMarker(new Xdr.ColumnId(column.ToString(CultureInfo.InvariantCulture)), new Xdr.ColumnOffset("0"), new Xdr.RowId(row.ToString(CultureInfo.InvariantCulture)), new Xdr.RowOffset("0")),
                new Xdr.ToMarker(new Xdr.ColumnId(endColumn.ToString(CultureInfo.InvariantCulture)), new Xdr.ColumnOffset("0"), new Xdr.RowId(endRow.ToString(CultureInfo.InvariantCulture)), new Xdr.RowOffset("0")),
                shape,
                new Xdr.ClientData()));
            id++;
        }

        drawingsPart.WorksheetDrawing.Save();
        // The Drawing reference is appended last, after PageSetup, where the worksheet schema
        // expects it.
        worksheetPart.Worksheet.Append(new Drawing { Id = worksheetPart.GetIdOfPart(drawingsPart) });
    }

    /// <summary>
    /// Inserts the cell before the first cell with a greater column, or at the end, which keeps the
    /// row sorted by column. With B5 and D5 present, C5 goes between them.
    /// </summary>
    private static void InsertCell(Row row, Cell cell, int column)
    {
        var insertion = row.Elements<Cell>()
            .FirstOrDefault(existing => ColumnIndex(existing.CellReference?.Value) > column);
        if (insertion is null)
            row.Append(cell);
        else
            row.InsertBefore(cell, insertion);
    }

    /// <summary>
    /// Reads the leading letters of a reference as a base-26 number with digits 1 to 26: "AB12"
    /// gives 1 × 26 + 2 = 28. A null reference gives 0, which sorts before every real column.
    /// </summary>
    private static int ColumnIndex(string? reference)
    {
        var value = 0;
        foreach (var character in reference ?? string.Empty)
        {
            if (!char.IsLetter(character))
                break;
            value = value * 26 + (char.ToUpperInvariant(character) - 'A' + 1);
        }
        return value;
    }

    private static string CellReference(int column, int row) => $"{ColumnName(column)}{row}";

    /// <summary>
    /// Inverse of ColumnIndex. Decrementing before each digit makes it base 26 with no zero digit:
    /// 28 gives 27 → 'B', then 1 → 0 → 'A', so "AB"; 26 gives "Z", and 0 or less gives an empty
    /// string.
    /// </summary>
    private static string ColumnName(int number)
    {
        var value = string.Empty;
        while (number > 0)
        {
            number--;
            value = (char)('A' + number % 26) + value;
            number /= 26;
        }
        return value;
    }
}
