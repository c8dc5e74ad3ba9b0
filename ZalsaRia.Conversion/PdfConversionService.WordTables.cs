/*
 * Builds a Word table from a table found on a PDF page, placing each word near where the PDF drew
 * it. CreateWordTable builds the grid and rows. For each cell it works out the position on the
 * page and a few layout flags, then passes the cell's words to CreateTableCellParagraphs, which
 * yields one paragraph per visual line. A line is placed in one of two ways: a page-anchored frame
 * with its text in one run, or per-word tab stops, each reached by a PAGEREF field whose target is
 * named from the cell position and the word id. Table X, Y and Width and the word coordinates are
 * page fractions, scaled by the page size into points. Column widths and row heights are used as
 * points directly, and all of them become twips through PointsToTwips.
 */
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using ZalsaRia.Core;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    private static Wordprocessing.Table CreateWordTable(ConversionTable table, ConversionPage page)
    {
        // A borderless table gets Nil on every edge. A bordered one gets single black lines of
        // size 4, which Open XML counts in eighths of a point, so half a point.
        var borderValue = table.HasBorders ? BorderValues.Single : BorderValues.Nil;
        var tableBorders = new TableBorders(
            new TopBorder { Val = borderValue, Size = 4, Color = "000000" },
            new LeftBorder { Val = borderValue, Size = 4, Color = "000000" },
            new BottomBorder { Val = borderValue, Size = 4, Color = "000000" },
            new RightBorder { Val = borderValue, Size = 4, Color = "000000" },
            new InsideHorizontalBorder { Val = borderValue, Size = 4, Color = "000000" },
            new InsideVerticalBorder { Val = borderValue, Size = 4, Color = "000000" });

        // The table width is a page fraction scaled to points: a Width of 0.5 on a 612-point page
        // gives 306 points. The fixed layout and zero default cell margins keep Word from resizing
        // the columns or padding the cells, so the grid widths below decide where the text sits.
        var tableProperties = new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Dxa, Width = PointsToTwips(table.Width * page.Width).ToString() },
            tableBorders,
            new TableLayout { Type = TableLayoutValues.Fixed },
            new TableCellMarginDefault(
                new TopMargin { Type = TableWidthUnitValues.Dxa, Width = "0" },
                new TableCellLeftMargin { Type = TableWidthValues.Dxa, Width = 0 },
                new BottomMargin { Type = TableWidthUnitValues.Dxa, Width = "0" },
                new TableCellRightMargin { Type = TableWidthValues.Dxa, Width = 0 }));

        // There is one grid column per entry of ColumnWidths, and those values are taken as
        // points, unlike the fractional table width.
        var tableGrid = new TableGrid(
            table.ColumnWidths.Select(width => new GridColumn { Width = PointsToTwips(width).ToString() }));
        var wordTable = new Wordprocessing.Table(tableProperties, tableGrid);
        // These are prefix sums, one entry longer than the list, so entry i is column i's left
        // offset in points. Widths 50, 80 and 30 give 0, 50, 130 and 160.
        var columnStarts = new double[table.ColumnWidths.Count + 1];
        for (var columnIndex = 0; columnIndex < table.ColumnWidths.Count; columnIndex++)
        {
            columnStarts[columnIndex + 1] = columnStarts[columnIndex] + table.ColumnWidths[columnIndex];
        }

        // Rows come from RowHeights, so a cell whose Row matches no index there is never written.
        for (var rowIndex = 0; rowIndex < table.RowHeights.Count; rowIndex++)
        {
            // The height is at least 1 twip. Exact fixes the row at this height, while AtLeast
            // lets it grow with its text.
            var row = new Wordprocessing.TableRow(
                new TableRowProperties(
                    new TableRowHeight
                    {
                        Val = (uint)Math.Max(1, PointsToTwips(table.RowHeights[rowIndex])),
                        HeightType = table.UseExactRowHeights ? HeightRuleValues.Exact : HeightRuleValues.AtLeast
                    }));

            // Cells are appended in column order, and a cell that spans columns stands for all of
            // them through GridSpan.
            foreach (var cell in table.Cells.Where(cell => cell.Row == rowIndex).OrderBy(cell => cell.Column))
            {
                // The cell width sums the columns it spans. Column 1 with ColumnSpan 2 over widths
                // 50, 80 and 30 gives 110 points.
                var columnWidth = table.ColumnWidths.Skip(cell.Column).Take(cell.ColumnSpan).Sum();
                var cellProperties = new TableCellProperties(
                    new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = PointsToTwips(columnWidth).ToString() });

                // Only a span above one needs a GridSpan element.
                if (cell.ColumnSpan > 1)
                {
                    cellProperties.Append(new GridSpan { Val = cell.ColumnSpan });
                }

                // Restart opens a vertically merged block and Continue joins the cell above it. A
                // cell with None gets no merge element.
                if (cell.VerticalMerge == VerticalMergeKind.Restart)
                {
                    cellProperties.Append(new VerticalMerge { Val = MergedCellValues.Restart });
                }
                else if (cell.VerticalMerge == VerticalMergeKind.Continue)
                {
                    cellProperties.Append(new VerticalMerge { Val = MergedCellValues.Continue });
                }

                // Because && binds tighter than ||, content is centred vertically when the table
                // has both exact heights and borders, or when the cell is part of a vertical
                // merge. Otherwise it sits at the top.
                cellProperties.Append(new TableCellVerticalAlignment
                {
                    Val = table.UseExactRowHeights && table.HasBorders || cell.VerticalMerge != VerticalMergeKind.None
                        ? TableVerticalAlignmentValues.Center
                        : TableVerticalAlignmentValues.Top
                });

                var tableCell = new Wordprocessing.TableCell(cellProperties);
                // This is the cell's position in page points: the table's fractional origin scaled
                // by the page, plus the column start, plus the heights of the rows above. Tab
                // offsets are measured from it, and it forms part of each field's target name.
                var cellLeft = table.X * page.Width + columnStarts[cell.Column];
                var cellTop = table.Y * page.Height + table.RowHeights.Take(rowIndex).Sum();
                // A dot leader is offered only in the first column of a borderless table with
                // flowing row heights, and only when some cell in the same row has no text.
                var addLeader = !table.HasBorders
                    && !table.UseExactRowHeights
                    && cell.Column == 0
                    && table.Cells.Any(candidate => candidate.Row == cell.Row && candidate.Text.Count == 0);
                // Horizontal centring applies to bordered tables with exact heights, unless the
                // table asks to keep the text's horizontal position. Exact heights without borders
                // switch the cell to the frame layout.
                var centerContent = table.UseExactRowHeights && table.HasBorders && !table.PreserveHorizontalTextPosition;
                var preserveVerticalPosition = table.UseExactRowHeights && !table.HasBorders;
                foreach (var paragraph in CreateTableCellParagraphs(cell.Text, cellLeft, columnWidth, page, addLeader, centerContent, cellTop, preserveVerticalPosition))
                {
                    tableCell.Append(paragraph);
                }

                // A cell without words yields no paragraph, and Open XML requires every table cell
                // to end with a paragraph, so an empty one is added.
                if (!tableCell.Elements<Wordprocessing.Paragraph>().Any())
                {
                    tableCell.Append(new Wordprocessing.Paragraph());
                }

                row.Append(tableCell);
            }

            wordTable.Append(row);
        }

        return wordTable;
    }

    /// <summary>
    /// Turns a cell's words into one paragraph per visual line. In the frame layout, a line's text
    /// is a single run placed by a page-anchored frame. Otherwise each word gets its own tab stop,
    /// tab, PAGEREF field and run. Positions are offsets from cellLeft in points and are clamped to
    /// the cell width when they become tab stops.
    /// </summary>
    private static IEnumerable<Wordprocessing.Paragraph> CreateTableCellParagraphs(
        IReadOnlyList<ConversionText> words,
        double cellLeft,
        double cellWidth,
        ConversionPage page,
        bool addLeader,
        bool centerContent,
        double cellTop,
        bool preserveVerticalPosition)
    {
        // With no words the sequence is empty, which leads CreateWordTable to add a blank
        // paragraph.
        if (words.Count == 0)
        {
            yield break;
        }

        // Words are grouped into lines by their top edge rounded to whole points. Tops of 79.2 and
        // 78.6 both round to 79 and share a paragraph, while 79.6 starts another. Lines are
        // emitted from top to bottom.
        var rows = words
            .GroupBy(word => Math.Round(word.YMin * page.Height))
            .OrderBy(group => group.Key);

        var isFirstRow = true;
        foreach (var row in rows)
        {
            var paragraph = new Wordprocessing.Paragraph();
            // Space after the paragraph is removed. In the frame layout the line height is exact
            // and equals the tallest word's height. Otherwise it is 240 with Auto, which is single
            // spacing.
            var paragraphProperties = new ParagraphProperties
            {
                SpacingBetweenLines = new SpacingBetweenLines
                {
                    After = "0",
                    Line = preserveVerticalPosition
                        ? $"{PointsToTwips(row.Max(word => word.YMax - word.YMin) * page.Height)}"
                        : "240",
                    LineRule = preserveVerticalPosition ? LineSpacingRuleValues.Exact : LineSpacingRuleValues.Auto
                }
            };
            // Centring, when asked for, applies to every line of the cell in both layouts.
            if (centerContent)
            {
                paragraphProperties.Justification = new Justification
                {
                    Val = JustificationValues.Center
                };
            }

            paragraph.ParagraphProperties = paragraphProperties;
            var previousRight = 0.0;
            if (preserveVerticalPosition)
            {
                // The leftmost word anchors the line. Its offset from the cell's left edge,
                // clamped to between 0 and the cell width, becomes the first stop. A field naming
                // that word comes first, then a tab run in the word's formatting.
                var firstWordInRow = row.OrderBy(word => word.XMin).First();
                // Tab stops are added to one collection, so every word keeps its own stop.
                (paragraphProperties.Tabs ??= new Tabs()).Append(new TabStop
                {
                    Val = TabStopValues.Left,
                    Position = Math.Max(0, Math.Min(PointsToTwips(cellWidth), PointsToTwips(firstWordInRow.XMin * page.Width - cellLeft))),
                    Leader = TabStopLeaderCharValues.None
                });
                paragraph.Append(
                    new SimpleField
                    {
                        Instruction = $" PAGEREF HAlign_{ParagraphBookmarkSuffix(cellLeft, cellTop, firstWordInRow)} \\p "
                    },
                    new Wordprocessing.Run(
                        CreateRunProperties(
                            firstWordInRow.FontSize,
                            firstWordInRow.IsBold,
                            firstWordInRow.IsItalic,
                            firstWordInRow.IsSmallCaps,
                            firstWordInRow.IsSuperscript,
                            firstWordInRow.IsSubscript),
                        new TabChar()));
                previousRight = row.Min(word => word.XMin);
                // Words that start left of the cell have negative offsets, so their stops clamp to
                // 0. They are visited from nearest to farthest, and each one is inserted at index
                // 1, just after the paragraph properties, so the farthest ends up first. Offsets
                // of -5 then -10 end in the order -10, -5, then the first word.
                foreach (var wordBeforeExactText in row
                    .Where(word => word.XMin * page.Width - cellLeft < 0)
                    .OrderByDescending(word => word.XMin * page.Width - cellLeft))
                {
                    var wordBeforeExactTextStart = wordBeforeExactText.XMin * page.Width - cellLeft;
                    var safeCellPosition = Math.Max(0, Math.Min(PointsToTwips(cellWidth), PointsToTwips(wordBeforeExactTextStart)));
                    paragraphProperties.Tabs.Append(new TabStop
                    {
                        Val = TabStopValues.Left,
                        Position = safeCellPosition,
                        Leader = TabStopLeaderCharValues.None
                    });
                    // The run goes in first and the field is then inserted ahead of it at the same
                    // index, so each field comes before its tab.
                    paragraph.InsertAt(
                        new Wordprocessing.Run(
                            CreateRunProperties(
                                wordBeforeExactText.FontSize,
                                wordBeforeExactText.IsBold,
                                wordBeforeExactText.IsItalic,
                                wordBeforeExactText.IsSmallCaps,
                                wordBeforeExactText.IsSuperscript,
                                wordBeforeExactText.IsSubscript),
                            new TabChar()),
                        1);
                    paragraph.InsertAt(new SimpleField
                    {
                        Instruction = $" PAGEREF HAlign_{ParagraphBookmarkSuffix(cellLeft, cellTop, wordBeforeExactText)} \\p "
                    }, 1);
                }

                // Each word to the right of the first adds only a stop and a field. Its stop is
                // never less than the first word's width, so a word at 20 points behind a 30-point
                // first word gets a 30-point stop. Beyond that floor the stop is the word's own
                // offset, capped at the cell width.
                foreach (var wordAfterExactText in row
                    .Where(word => word.XMin > firstWordInRow.XMin)
                    .OrderBy(word => word.XMin))
                {
                    var wordAfterExactTextStart = wordAfterExactText.XMin * page.Width - cellLeft;
                    var exactTextWidth = DocumentWordWidthPoints(firstWordInRow, page);
                    var safeWordPosition = Math.Max(
                        PointsToTwips(exactTextWidth),
                        Math.Min(PointsToTwips(cellWidth), PointsToTwips(wordAfterExactTextStart)));
                    // The row's text follows in one run from the first word's tab, so a later word
                    // adds its stop and field but no tab of its own that would push that text on.
                    paragraphProperties.Tabs.Append(new TabStop
                    {
                        Val = TabStopValues.Left,
                        Position = safeWordPosition,
                        Leader = TabStopLeaderCharValues.None
                    });
                    paragraph.Append(new SimpleField
                    {
                        Instruction = $" PAGEREF HAlign_{ParagraphBookmarkSuffix(cellLeft, cellTop, wordAfterExactText)} \\p "
                    });
                    previousRight = wordAfterExactText.XMax * page.Width - cellLeft;
                }

                // The whole line is written as one run, formatted like the word with the rightmost
                // right edge. Its text is every word from left to right, joined by non-breaking
                // spaces and normalized.
                var lastWord = row.OrderByDescending(word => word.XMax).First();
                paragraph.Append(new Wordprocessing.Run(
                    CreateRunProperties(
                        lastWord.FontSize,
                        lastWord.IsBold,
                        lastWord.IsItalic,
                        lastWord.IsSmallCaps,
                        lastWord.IsSuperscript,
                        lastWord.IsSubscript),
                    new Text(PdfTextClean.Normalize(JoinWithNonBreakingSpaces(row))) { Space = SpaceProcessingModeValues.Preserve }));
                // For example, a word at XMin 0.5 on a 612-point page lies 306 points from the
                // page's left edge, and a 10-point font gives a frame 20 points high.
                foreach (var word in row.OrderBy(word => word.XMin))
                {
                    // The frame is anchored to the page, so its place is the word's own on the
                    // page, from the left and top edges. Frame sizes and places are in twips.
                    var wordLeft = word.XMin * page.Width;
                    var wordWidth = DocumentWordWidthPoints(word, page);
                    var wordTop = word.YMin * page.Height;
                    // The frame is twice the font size and never less than 2 points.
                    var height = Math.Max(2, word.FontSize * 2);
                    // A negative top is clamped to 0.
                    var verticalPosition = Math.Max(0, PointsToTwips(wordTop));
                    // A paragraph holds a single frame, so each pass replaces it and the
                    // paragraph keeps the last word's frame and position.
                    paragraph.ParagraphProperties.FrameProperties = new FrameProperties
                    {
                        Width = PointsToTwips(wordWidth).ToString(),
                        HorizontalPosition = HorizontalAnchorValues.Page,
                        VerticalPosition = VerticalAnchorValues.Page,
                        HeightType = HeightRuleValues.Exact,
                        Height = (uint)PointsToTwips(height)
                    };
                    paragraph.ParagraphProperties.FrameProperties.X = PointsToTwips(wordLeft).ToString();
                    paragraph.ParagraphProperties.FrameProperties.Y = verticalPosition.ToString();
                    paragraphProperties.SnapToGrid = new SnapToGrid { Val = false };
                    foreach (var extraWord in row.Where(extraWord => extraWord != word))
                    {
                        var extraWordLeft = extraWord.XMin * page.Width - cellLeft;
                        // The other words get a stop where the line has none yet; the row's text
                        // is already written, so no tab follows it.
                        var extraWordPosition = Math.Max(0, Math.Min(PointsToTwips(cellWidth), PointsToTwips(extraWordLeft)));
                        // Positions already present are skipped, so two words at the same clamped
                        // offset, or a word that matches an earlier stop, give one stop and not
                        // two.
                        if (paragraphProperties.Tabs.Elements<TabStop>().All(stop => stop.Position?.Value != extraWordPosition))
                        {
                            paragraphProperties.Tabs.Append(new TabStop
                            {
                                Val = TabStopValues.Left,
                                Position = extraWordPosition,
                                Leader = TabStopLeaderCharValues.None
                            });
                        }
                    }
                }

                isFirstRow = false;
                // The frame-layout line is finished here, and continue skips the per-word tab
                // layout below.
                yield return paragraph;
                continue;
            }

            foreach (var word in row.OrderBy(word => word.XMin))
            {
                var characterSpacing = 0.0;
                // A word stretched or squeezed beyond 85 to 115 percent gets a spacing estimate. A
                // word 60 points wide with 5 text elements at font size 10 gives 60 / 5 - 5 = 7
                // points, which only raises the floor of the word's stop below.
                if (word.HorizontalScale < 85 || word.HorizontalScale > 115)
                {
                    // The word's page-fraction width is scaled by the page width, spread over its
                    // text elements, less half the font size. The count is clamped to 1 or more to
                    // avoid dividing by zero.
                    characterSpacing = ((word.XMax - word.XMin) * page.Width / Math.Max(ConversionTextElements.Count(word.Text), 1)) - word.FontSize * 0.5;
                }

                var wordLeft = word.XMin * page.Width - cellLeft;
                // Taken before the block below moves previousRight off zero, so the word's own tab
                // stop gets the dot leader too.
                var showLeader = isFirstRow && addLeader && previousRight == 0 && wordLeft > 0;
                // A leader is drawn only for the first word of the cell's first line, in a cell
                // marked for one, when the word starts right of the cell edge. A dot-leader stop
                // at 0 and a single tab run are written before the word's own stop.
                if (showLeader)
                {
                    (paragraphProperties.Tabs ??= new Tabs()).Append(new TabStop
                    {
                        Val = TabStopValues.Left,
                        Position = 0,
                        Leader = TabStopLeaderCharValues.Dot
                    });
                    paragraph.Append(new Wordprocessing.Run(
                        CreateRunProperties(word.FontSize, false, false, false, false, false),
                        new TabChar()));
                    // A tiny nonzero value marks the leader as already emitted, so later words of
                    // the line get none.
                    previousRight = 0.1;
                }

                // The word's width plus any spacing estimate, at least 1 point, sets the lowest
                // place its stop can take.
                var fieldWordWidth = Math.Max(1, DocumentWordWidthPoints(word, page) + characterSpacing);
                // The stop is the largest of three values: the previous word's right edge, this
                // word's width, and its offset capped at the cell width. So stops never fall left
                // of earlier text. A previous right of 40, width of 30, offset of 55 and cell of
                // 100 give 55, and an offset of 35 would give 40.
                var forcedTabPosition = Math.Max(
                    PointsToTwips(previousRight),
                    Math.Max(
                        PointsToTwips(fieldWordWidth),
                        Math.Min(
                            PointsToTwips(cellWidth),
                            PointsToTwips(word.XMin * page.Width - cellLeft))));

                (paragraphProperties.Tabs ??= new Tabs()).Append(new TabStop
                {
                    Val = TabStopValues.Left,
                    Position = forcedTabPosition,
                    Leader = showLeader ? TabStopLeaderCharValues.Dot : TabStopLeaderCharValues.None
                });
                // With a leader, the tab written above already leads to this stop.
                if (!showLeader)
                    paragraph.Append(new Wordprocessing.Run(
                        CreateRunProperties(word.FontSize, false, false, false, false, false),
                        new TabChar()));
                // The target name is built from the cell position and word id, in the same form
                // that ParagraphBookmarkSuffix builds for the frame layout.
                paragraph.Append(new SimpleField
                {
                    Instruction = $" PAGEREF HAlign_{cellLeft}_{cellTop}_{word.Id} \\p "
                });
                // The word's text follows in a run carrying its size and style. The tab runs above
                // carry only the size, so tabs take no bold, italic or other style.
                paragraph.Append(new Wordprocessing.Run(
                    CreateRunProperties(
                        word.FontSize,
                        word.IsBold,
                        word.IsItalic,
                        word.IsSmallCaps,
                        word.IsSuperscript,
                        word.IsSubscript),
                    new Text(PdfTextClean.Normalize(word.Text)) { Space = SpaceProcessingModeValues.Preserve }));

                // This is the word's right edge as an offset from the cell, which the next word's
                // stop cannot fall before.
                previousRight = word.XMax * page.Width - cellLeft;
            }

            isFirstRow = false;

            // Each line is yielded as soon as it is built. The sequence is lazy, so no work is
            // done until the caller enumerates it, as CreateWordTable does.
            yield return paragraph;
        }
    }

    /// <summary>
    /// Run formatting: the size in half-points, at least 2, and the style.
    /// </summary>
    private static RunProperties CreateRunProperties(
        double fontSize,
        bool bold,
        bool italic,
        bool smallCaps,
        bool superscript,
        bool subscript) => new()
    {
        Bold = bold ? new Bold() : null,
        Italic = italic ? new Italic() : null,
        SmallCaps = smallCaps ? new SmallCaps() : null,
        FontSize = new FontSize { Val = Math.Max(2, (int)Math.Round(fontSize * 2)).ToString() },
        VerticalTextAlignment = superscript || subscript
            ? new VerticalTextAlignment { Val = superscript ? VerticalPositionValues.Superscript : VerticalPositionValues.Subscript }
            : null
    };

    /// <summary>
    /// The word's width on the page, in points.
    /// </summary>
    private static double DocumentWordWidthPoints(ConversionText word, ConversionPage page) => (word.XMax - word.XMin) * page.Width;

    /// <summary>
    /// The cell position and word id that name a word's PAGEREF target, as the flowing layout
    /// names them.
    /// </summary>
    private static string ParagraphBookmarkSuffix(double cellLeft, double cellTop, ConversionText word) => $"{cellLeft}_{cellTop}_{word.Id}";

    /// <summary>
    /// The row's words from left to right, joined by non-breaking spaces so the line does not wrap.
    /// </summary>
    private static string JoinWithNonBreakingSpaces(IEnumerable<ConversionText> words) => string.Join('\u00A0', words.OrderBy(word => word.XMin).Select(word => word.Text));
}
