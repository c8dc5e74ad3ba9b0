/*
 * Turns PDF page content into conversion models: OCR words become sized and styled text, two OCR
 * passes are merged with table cells deciding which pass wins, tables are detected from stroked
 * ruling lines or from a "Contents" page layout, ruling lines are painted white in a rendered
 * bitmap, and embedded images become PNG placements. Model positions are page fractions with Y
 * measured from the top, while PdfPig geometry is in page units with Y rising from the bottom, so
 * several methods flip and scale between the two. ConversionTable keeps X, Y, Width and Height as
 * fractions but column widths and row heights in page units, so each caller rescales them.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using UglyToad.PdfPig.Content;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Wp = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    /// <summary>
    /// Word height is a page fraction, so multiplying by the page height gives page units; for
    /// example a height of 0.01 on a 792-high page gives 9.5, and the clamp keeps sizes between 4.5
    /// and 36.
    /// </summary>
    private static ConversionText CreateOcrConversionText(OcrWord word, double pageWidth, double pageHeight)
    {
        var fontSize = Math.Clamp(word.Height * pageHeight * 1.2, 4.5, 36);
        return new ConversionText(NormalizeOcrToken(word.Text), word.X, word.Y, word.Width, word.Height, "Arial", fontSize, false, false, "000000", false);
    }

    private static IReadOnlyList<OcrWord> MergeOcrWords(
        IReadOnlyList<OcrWord> primary,
        IReadOnlyList<OcrWord> secondary,
        IReadOnlyList<ConversionTable> tables,
        double pageWidth,
        double pageHeight)
    {
        // Low-confidence primary words (below 0.35) never reach the result unless the table pass
        // below picks them.
        var merged = primary.Where(word => word.Confidence >= 0.35).ToList();
        foreach (var table in tables)
        {
            var columnBoundaries = new double[table.ColumnWidths.Count + 1];
            // Cumulative column edges as page fractions relative to the table's left; for widths
            // [100, 200] on a 600-wide page the edges are 0, 0.167 and 0.5.
            for (int i = 0; i < table.ColumnWidths.Count; i++) columnBoundaries[i + 1] = columnBoundaries[i] + table.ColumnWidths[i] / pageWidth;
            var rowBoundaries = new double[table.RowHeights.Count + 1];
            for (int i = 0; i < table.RowHeights.Count; i++) rowBoundaries[i + 1] = rowBoundaries[i] + table.RowHeights[i] / pageHeight;
            foreach (var cell in table.Cells)
            {
                var left = table.X + columnBoundaries[cell.Column];
                var top = table.Y + rowBoundaries[cell.Row];
                var width = columnBoundaries[cell.Column + cell.ColumnSpan] - columnBoundaries[cell.Column];
                // Height covers only the cell's own row, while the width covers its whole column
                // span.
                var height = table.RowHeights[cell.Row] / pageHeight;
                // A word belongs to a cell when its box contains the cell's centre point;
                // secondary words need no confidence here.
                var existing = primary.Where(word => word.Confidence >= 0.35 && left + width / 2 >= word.X && left + width / 2 <= word.X + word.Width && top + height / 2 >= word.Y && top + height / 2 <= word.Y + word.Height).ToArray();
                var candidate = secondary.Where(word => left + width / 2 >= word.X && left + width / 2 <= word.X + word.Width && top + height / 2 >= word.Y && top + height / 2 <= word.Y + word.Height).ToArray();
                var existingScore = ComputeRecognizedWordCharacterCount(existing);
                var candidateScore = ComputeRecognizedWordCharacterCount(candidate);
                // The secondary pass replaces the primary one only by a clear margin of recognized
                // characters, at least 3 or 18%; with a primary score of 10 the secondary needs
                // 13, and with 20 it needs 23.6, so 24. A cell with no primary words always takes
                // the secondary words, even when there are none.
                var selected = existing.Length == 0 || candidateScore >= existingScore + Math.Max(3, existingScore * .18) ? candidate : existing;
                // The cell's primary words are already in the merged list; they leave it first, so
                // the chosen words appear once and a losing primary word not at all.
                merged.RemoveAll(word => existing.Contains(word));
                merged.AddRange(selected);
            }
        }
        // Outside the table pass, a confident secondary word (0.52 or more) is added only when no
        // merged word with matching text lies within 0.018 of its box on every side.
        foreach (var candidate in secondary.Where(word => word.Confidence >= 0.52))
        {
            if (!merged.Any(existing => OcrTextMatches(existing.Text, candidate.Text) && candidate.X < existing.X + existing.Width + .018 && candidate.X + candidate.Width > existing.X - .018 && candidate.Y < existing.Y + existing.Height + .018 && candidate.Y + candidate.Height > existing.Y - .018))
            {
                merged.Add(candidate);
            }
        }
        return merged;
    }

    /// <summary>
    /// The same word once case and everything but letters and digits are set aside; text without
    /// letters or digits must match as it stands.
    /// </summary>
    private static bool OcrTextMatches(string first, string second)
    {
        var firstLetters = string.Concat(first.Where(char.IsLetterOrDigit));
        // For example "HPM-12" and "hpm 12" match, while "--" matches " -- " only through the
        // trim.
        return firstLetters.Length > 0
            ? firstLetters.Equals(string.Concat(second.Where(char.IsLetterOrDigit)), StringComparison.OrdinalIgnoreCase)
            : first.Trim() == second.Trim();
    }

    /// <summary>
    /// Rewrites three OCR misreadings of the "HPM-" prefix to "HPM-" and keeps the rest of the
    /// token; any other text comes back unchanged.
    /// </summary>
    private static string NormalizeOcrToken(string text)
    {
        if (text.StartsWith("I-IPM-", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("IIPM-", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("I-PM-", StringComparison.OrdinalIgnoreCase))
        {
            // The slice starts after the first "PM-"; "IIPM-204" gives "HPM-204" and "I-IPM-7"
            // gives "HPM-7".
            return "HPM-" + text[(text.IndexOf("PM-", StringComparison.OrdinalIgnoreCase) + 3)..];
        }
        return text;
    }

    /// <summary>
    /// Gives every word the median font size of the words sharing its row, clamped to 7–14, then
    /// bolds the first line of three or more words when it starts in the top quarter of the page.
    /// </summary>
    private static List<ConversionText> ApplyOcrTextStyles(IReadOnlyList<ConversionText> words)
    {
        var headerLine = CreateConversionLines(words).FirstOrDefault(line => line.Words.Count >= 3);
        var normalized = new Dictionary<ConversionText, ConversionText>();
        foreach (var word in words)
        {
            var centerY = word.Y + word.Height / 2;
            // Two words share a row when their vertical centres differ by at most 0.0045 or 55% of
            // the smaller height, whichever is larger; the word itself always qualifies, so the
            // array is never empty.
            var rowSizes = words.Where(candidate => Math.Abs(candidate.Y + candidate.Height / 2 - centerY) <= Math.Max(.0045, Math.Min(word.Height, candidate.Height) * .55))
                .Select(candidate => candidate.FontSize).Order().ToArray();
            // Picks the upper median: sizes [9, 10, 12, 30] give index 2, so 12, which the clamp
            // keeps.
            var fontSize = Math.Clamp(rowSizes[rowSizes.Length / 2], 7, 14);
            normalized[word] = word with { FontSize = fontSize };
        }

        if (headerLine is not null && headerLine.Y <= .25)
        {
            foreach (var word in headerLine.Words)
            {
                // The indexer reads an entry written in the loop above, so the header line's words
                // must equal words from the input or this throws KeyNotFoundException.
                normalized[word] = normalized[word] with { Bold = true };
            }
        }
        return words.Select(word => normalized.GetValueOrDefault(word, word)).ToList();
    }

    /// <summary>
    /// Paints each table's outer border, row separators and column separators white in the bitmap,
    /// each stroke widened by halfThickness pixels on every side, and returns the result as a new
    /// RenderedPage.
    /// </summary>
    private static RenderedPage RemoveRasterTableLines(
        RenderedPage rendered,
        IReadOnlyList<ConversionTable> tables,
        int halfThickness)
    {
        var pixels = rendered.Pixels.ToArray();
        void ClearHorizontal(double coordinate, double start, double end)
        {
            var row = (int)Math.Round(coordinate);
            // The right clamp uses left as its lower bound, so a span that falls off the bitmap
            // still yields a valid, non-inverted range.
            var left = Math.Clamp((int)Math.Floor(start) - halfThickness, 0, rendered.Width - 1);
            var right = Math.Clamp((int)Math.Ceiling(end) + halfThickness, left, rendered.Width - 1);
            for (var y = Math.Max(0, row - halfThickness); y <= Math.Min(rendered.Height - 1, row + halfThickness); y++)
            {
                for (var x = left; x <= right; x++)
                {
                    SetWhite(x, y);
                }
            }
        }
        void ClearVertical(double coordinate, double start, double end)
        {
            var column = (int)Math.Round(coordinate);
            var top = Math.Clamp((int)Math.Floor(start) - halfThickness, 0, rendered.Height - 1);
            var bottom = Math.Clamp((int)Math.Ceiling(end) + halfThickness, top, rendered.Height - 1);
            for (var x = Math.Max(0, column - halfThickness); x <= Math.Min(rendered.Width - 1, column + halfThickness); x++)
            {
                for (var y = top; y <= bottom; y++)
                {
                    SetWhite(x, y);
                }
            }
        }
        void SetWhite(int x, int y)
        {
            // Pixels are four bytes each, and rows start every Stride bytes; all four bytes are
            // set to 255, alpha included.
            var index = y * rendered.Stride + x * 4;
            pixels[index] = 255;
            pixels[index + 1] = 255;
            pixels[index + 2] = 255;
            pixels[index + 3] = 255;
        }

        foreach (var table in tables)
        {
            // Table geometry is in page fractions, so it is scaled to pixel coordinates here.
            var left = table.X * rendered.Width;
            var top = table.Y * rendered.Height;
            var right = (table.X + table.Width) * rendered.Width;
            var bottom = (table.Y + table.Height) * rendered.Height;
            var y = top;
            ClearHorizontal(y, left, right);
            foreach (var height in table.RowHeights)
            {
                // Rows take their share of the pixel height; RowHeights [20, 20, 60] on a table
                // from y 100 to 300 draw lines at 100, 140, 180 and 300.
                y += height / table.RowHeights.Sum() * (bottom - top);
                ClearHorizontal(y, left, right);
            }
            var x = left;
            var verticalBottom = bottom;
            // Column separators stop at the top of the first row taller than three times the upper
            // median height; with RowHeights [20, 20, 20, 100] the median is 20, row 3 exceeds 60,
            // and the separators end 60/160 of the way down.
            if (table.RowHeights.Count > 1)
            {
                var typicalHeight = table.RowHeights.Order().ElementAt(table.RowHeights.Count / 2);
                var headerIndex = table.RowHeights.ToList().FindIndex(height => height > typicalHeight * 3);
                if (headerIndex >= 0)
                {
                    verticalBottom = top + table.RowHeights.Take(headerIndex).Sum() / table.RowHeights.Sum() * (bottom - top);
                }
            }
            ClearVertical(x, top, verticalBottom);
            foreach (var width in table.ColumnWidths)
            {
                x += width / table.ColumnWidths.Sum() * (right - left);
                ClearVertical(x, top, verticalBottom);
            }
        }

        return new RenderedPage(pixels, rendered.Width, rendered.Height, rendered.Stride);
    }

    /// <summary>
    /// Returns null for image masks, images without PNG data and images with no area; otherwise
    /// places the PNG as page fractions clamped to 0–1.
    /// </summary>
    private static ConversionImage? CreateConversionImage(IPdfImage image, double pageWidth, double pageHeight)
    {
        if (image.IsImageMask || !image.TryGetPng(out var png) || png.Length == 0)
        {
            return null;
        }
        var bounds = image.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return null;
        }
        return new ConversionImage(
            png,
            Math.Clamp(bounds.Left / pageWidth, 0, 1),
            Math.Clamp(1 - bounds.Top / pageHeight, 0, 1),
            Math.Clamp(bounds.Width / pageWidth, 0, 1),
            Math.Clamp(bounds.Height / pageHeight, 0, 1),
            false);
    }

    /// <summary>
    /// A ruled grid takes priority; failing that, a table-of-contents table of text and page-number
    /// columns is built below a "Contents" word, and with neither the list is empty.
    /// </summary>
    private static IReadOnlyList<ConversionTable> DetectConversionTables(Page page, IReadOnlyList<ConversionText> words)
    {
        var grid = DetectGridTable(page, words);
        if (grid is not null)
        {
            return [grid];
        }
        var contentsHeading = words.FirstOrDefault(word => string.Equals(word.Text, "Contents", StringComparison.OrdinalIgnoreCase));
        if (contentsHeading is null)
        {
            return [];
        }

        // Only words below the heading, above 0.915 of the page height and right of 0.1 of the
        // width form the entries.
        var lines = CreateConversionLines(words.Where(word => word.Y >= contentsHeading.Y + contentsHeading.Height && word.Y < .915 && word.X >= .1).ToArray());
        var rows = new List<(ConversionLine Line, string Number)>();
        foreach (var line in lines)
        {
            var lineWords = line.Words.OrderBy(word => word.X).ToList();
            var number = string.Empty;
            // Scans from the right for the page number: a word right of 0.87 wins, and otherwise a
            // word that still has text after its leading dots, so "....12" gives "12"; a line with
            // neither keeps an empty number.
            for (var index = lineWords.Count - 1; index >= 0; index--)
            {
                var text = lineWords[index].Text;
                if (lineWords[index].X > .87)
                {
                    number = text.Trim('.');
                    lineWords.RemoveAt(index);
                    break;
                }
                var trimmed = text.TrimStart('.');
                if (text.StartsWith('.') && trimmed.Length > 0)
                {
                    number = trimmed;
                    lineWords.RemoveAt(index);
                    break;
                }
            }
            // Words made only of three or more dots are dot leaders and are dropped.
            lineWords.RemoveAll(word => word.Text.Length > 2 && word.Text.All(character => character == '.'));
            if (lineWords.Count > 0)
            {
                rows.Add((new ConversionLine(line.Y, line.Height, lineWords), number));
            }
        }
        // Fewer than five entries is not treated as a contents table.
        if (rows.Count < 5)
        {
            return [];
        }

        var left = rows.SelectMany(row => row.Line.Words).Min(word => word.X);
        const double numberLeft = .94;
        // Top and bottom come from the first and last rows, so they describe the table only when
        // lines come ordered top to bottom.
        var top = rows[0].Line.Y;
        var bottom = rows[^1].Line.Y + rows[^1].Line.Height;
        var cells = new List<ConversionTableCell>();
        var heights = new List<double>();
        for (var index = 0; index < rows.Count; index++)
        {
            var current = rows[index];
            var nextY = index + 1 < rows.Count ? rows[index + 1].Line.Y : bottom;
            // Row heights are page units: the larger of 1.15 times the line height and the gap to
            // the next line; the last row has no gap beyond its own height, so it gets 1.15 times
            // that height.
            var rowHeight = Math.Max(current.Line.Height * page.Height * 1.15, (nextY - current.Line.Y) * page.Height);
            heights.Add(rowHeight);
            cells.Add(new ConversionTableCell(index, 0, 1, current.Line.Words, VerticalMergeKind.None));
            if (!string.IsNullOrWhiteSpace(current.Number))
            {
                // The number becomes its own cell in column 1, 0.055 wide and ending at 0.94, in
                // 11-point Cambria, bold when any word on its line is bold.
                cells.Add(new ConversionTableCell(index, 1, 1, [new ConversionText(current.Number, numberLeft - .055, current.Line.Y, .055, current.Line.Height, "Cambria", 11, current.Line.Words.Any(word => word.Bold), false, "000000", false)], VerticalMergeKind.None));
            }
        }
        // The text column fills from the leftmost entry to the number column; with left 0.12 on a
        // 612-wide page the widths are 468.18 and 33.66.
        return
        [
            new ConversionTable(
                left,
                top,
                numberLeft - left,
                bottom - top,
                [(numberLeft - left - .055) * page.Width, .055 * page.Width],
                heights,
                cells,
                HasBorders: false,
                UseExactRowHeights: false,
                PreserveHorizontalTextPosition: false)
        ];
    }

    /// <summary>
    /// Builds a bordered table from stroked ruling lines: at least three vertical lines spanning a
    /// quarter of the page width, and at least three horizontal lines, so at least two rows;
    /// otherwise null.
    /// </summary>
    private static ConversionTable? DetectGridTable(Page page, IReadOnlyList<ConversionText> words)
    {
        // Only stroked, non-clipping paths count, reduced to bounding rectangles in PDF
        // coordinates with Y rising upward.
        var paths = page.Paths.Where(path => !path.IsClipping && path.IsStroked).Select(path => path.GetBoundingRectangle()).Where(value => value.HasValue).Select(value => value!.Value).ToArray();
        // Thin tall strokes are grouped by x position, and a group counts as a table line only
        // when its combined length reaches 12% of the page height.
        var verticalLines = GetTextColumns(paths.Where(value => value.Width <= 1.5 && value.Height >= 10).Select(value => (value.Left, value.Height)))
            .Where(group => group.Density >= page.Height * .12).Select(group => group.Center).Order().ToArray();
        if (verticalLines.Length < 3 || verticalLines[^1] - verticalLines[0] < page.Width * .25)
        {
            return null;
        }
        var tableLeft = verticalLines[0];
        var tableRight = verticalLines[^1];
        // Horizontal strokes must reach the table's x range within 2 units; each is weighted by
        // its overlap with that range, and a group needs 65% of the table width. Sorting
        // descending puts the top line first.
        var horizontalLines = GetTextColumns(paths.Where(value => value.Height <= 1.5 && value.Width >= 20 && value.Right >= tableLeft - 2 && value.Left <= tableRight + 2)
                .Select(value => (value.Bottom, Math.Min(value.Right, tableRight) - Math.Max(value.Left, tableLeft))))
            .Where(group => group.Density >= (tableRight - tableLeft) * .65)
            .Select(group => group.Center).OrderDescending().ToArray();
        if (horizontalLines.Length < 3)
        {
            return null;
        }
        var tableTop = horizontalLines[0];
        var tableBottom = horizontalLines[^1];
        var left = tableLeft / page.Width;
        var top = 1 - tableTop / page.Height;
        var width = (tableRight - tableLeft) / page.Width;
        var height = (tableTop - tableBottom) / page.Height;
        var cells = new List<ConversionTableCell>();
        var heights = new List<double>(horizontalLines.Length - 1);
        for (var row = 0; row < horizontalLines.Length - 1; row++)
        {
            var rowTop = horizontalLines[row];
            var rowBottom = horizontalLines[row + 1];
            var middle = (rowTop + rowBottom) / 2;
            heights.Add(rowTop - rowBottom);
            for (var column = 0; column < verticalLines.Length - 1;)
            {
                var span = 1;
                // A cell widens across each divider with no stroke crossing the row's middle; with
                // lines at 50, 200, 350 and 500 and a stroke only at 350, column 0 spans two
                // columns and the next cell starts at column 2.
                for (; column + span < verticalLines.Length - 1; span++)
                {
                    var divider = verticalLines[column + span];
                    if (paths.Any(value => value.Width <= 1.5 && value.Height >= 4 && Math.Abs(value.Left - divider) <= 1 && value.Bottom <= middle && value.Top >= middle))
                    {
                        break;
                    }
                }
                var cellLeft = verticalLines[column];
                var cellRight = verticalLines[column + span];
                // A word goes to the cell holding its centre, converted to PDF coordinates, with a
                // 1-unit tolerance on every edge.
                var cellWords = words.Where(word =>
                {
                    var centerX = (word.X + word.Width / 2) * page.Width;
                    var centerY = page.Height - (word.Y + word.Height / 2) * page.Height;
                    return centerX >= cellLeft - 1 && centerX <= cellRight + 1 && centerY <= rowTop + 1 && centerY >= rowBottom - 1;
                }).OrderBy(word => word.Y).ThenBy(word => word.X).ToArray();
                cells.Add(new ConversionTableCell(row, column, span, cellWords, VerticalMergeKind.None));
                column += span;
            }
        }
        // Column widths are the gaps between adjacent vertical lines in page units, and the table
        // is marked as bordered.
        return new ConversionTable(left, top, width, height, verticalLines.Zip(verticalLines.Skip(1), (leftEdge, rightEdge) => rightEdge - leftEdge).ToArray(), heights, cells, true, false, false);
    }
}
