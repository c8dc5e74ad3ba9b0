/*
 * Finds ruled tables in a rendered page bitmap and turns each one into a conversion table whose
 * cells take already-positioned words. FindRasterSegments scans every pixel row and column for
 * dark runs using IsDark, and MergeRasterSegments joins runs that were split apart.
 * DetectRasterTables then links touching horizontal and vertical segments into connected grids
 * with a union-find. GroupRasterCoordinates collapses nearby rule positions into boundaries, and
 * each grid becomes cells with column spans and vertical merges. Segments are in pixels, words and
 * table bounds are fractions of the page, and row heights and column widths are in page units.
 */
using System.IO.Compression;
using ZalsaRia.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    /// <summary>
    /// Returns the detected tables ordered by Y, then by X. The result is empty when the page has
    /// fewer than two horizontal or two vertical segments.
    /// </summary>
    private static IReadOnlyList<ConversionTable> DetectRasterTables(
        RenderedPage rendered,
        IReadOnlyList<ConversionText> words,
        double pageWidth,
        double pageHeight,
        bool normalizeOcrText
    )
    {
        var horizontalSegments = FindRasterSegments(rendered, horizontal: true);
        var verticalSegments = FindRasterSegments(rendered, horizontal: false);
        if (horizontalSegments.Count < 2 || verticalSegments.Count < 2)
            return [];

        // Union-find over all segments. Index h is horizontal segment h, and index
        // horizontalSegments.Count + v is vertical segment v.
        var parent = Enumerable.Range(0, horizontalSegments.Count + verticalSegments.Count).ToArray();
        for (var h = 0; h < horizontalSegments.Count; h++)
        {
            for (var v = 0; v < verticalSegments.Count; v++)
            {
                var horizontal = horizontalSegments[h];
                var vertical = verticalSegments[v];
                // Allows 5 pixels of slack at each end. For example, a horizontal rule at y=100
                // spanning x 50..400 touches a vertical rule at x=403 spanning y 98..300, because
                // 403 <= 405 and 100 >= 93.
                var touches =
                    vertical.Coordinate >= horizontal.Start - 5 &&
                    vertical.Coordinate <= horizontal.End + 5 &&
                    horizontal.Coordinate >= vertical.Start - 5 &&
                    horizontal.Coordinate <= vertical.End + 5;
                if (touches)
                    Union(h, horizontalSegments.Count + v);
            }
        }

        // Groups segments by their union-find root, so each entry is one connected grid of rules.
        var components =
            new Dictionary<int, (List<RasterSegment> Horizontal, List<RasterSegment> Vertical)>();
        for (var i = 0; i < horizontalSegments.Count; i++)
            AddToComponent(Find(i), horizontalSegments[i], horizontal: true);
        for (var i = 0; i < verticalSegments.Count; i++)
            AddToComponent(Find(horizontalSegments.Count + i), verticalSegments[i], horizontal: false);

        var result = new List<ConversionTable>();
        foreach (var component in components.Values)
        {
            if (component.Horizontal.Count < 2 || component.Vertical.Count < 2)
                continue;
            // Boundaries are the averaged rule positions after near-duplicates are grouped, sorted
            // so rows and columns run top-down and left-right.
            var vertical = GroupRasterCoordinates(component.Vertical).Order().ToArray();
            var horizontal = GroupRasterCoordinates(component.Horizontal).Order().ToArray();
            if (vertical.Length < 2 || horizontal.Length < 2)
                continue;

            var left = vertical[0];
            var right = vertical[^1];
            var top = horizontal[0];
            var bottom = horizontal[^1];
            // Discards grids narrower than 20% of the bitmap width or shorter than 1.5% of its
            // height. On a 1000-pixel-wide render, the grid must span at least 200 pixels.
            if (right - left < rendered.Width * 0.2 || bottom - top < rendered.Height * 0.015)
                continue;

            // Prefer grid-spanning borders, but retain vertical separators when
            // a row has more columns than the strongest banding divider implies.
            vertical = vertical.Where(coordinate => coordinate >= left - 2 && coordinate <= right + 2).ToArray();
            // A vertical rule must be at least this long to split a row into columns. For a
            // 1000-pixel-wide grid this is max(24, 30) = 30 pixels.
            var minimumPartialDivider = Math.Max(24, (right - left) * 0.03);
            horizontal = horizontal.Where(coordinate =>
                coordinate >= top - 2 &&
                coordinate <= bottom + 2).ToArray();
            if (vertical.Length < 2 || horizontal.Length < 2)
                continue;

            var cells = new List<ConversionTableCell>();
            var rowHeights = new List<double>();

            // True when a horizontal rule of this grid runs at the coordinate from left to right,
            // within 2 pixels.
            bool IsClosedHorizontal(double coordinate, double segmentLeft, double segmentRight) =>
                component.Horizontal.Any(segment =>
                    Math.Abs(segment.Coordinate - coordinate) <= 2 &&
                    Math.Max(segment.Start, segmentLeft) <= segmentLeft + 2 &&
                    Math.Min(segment.End, segmentRight) >= segmentRight - 2);

            // The column whose single-column header cell reads the name, once spaces and marks are
            // set aside and case is ignored; -1 when none does.
            int ColumnMatching(string name) => cells
                .Where(cell => cell.Row == 0 && cell.ColumnSpan == 1 &&
                    string.Concat(cell.Text.SelectMany(word => word.Text).Where(char.IsLetterOrDigit))
                        .Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(cell => cell.Column)
                .DefaultIfEmpty(-1)
                .First();
            // Each row lies between two consecutive horizontal boundaries, so n boundaries give
            // n-1 rows and n-1 entries in rowHeights.
            for (var rowIndex = 0; rowIndex < horizontal.Length - 1; rowIndex++)
            {
                var rowTop = horizontal[rowIndex];
                var rowBottom = horizontal[rowIndex + 1];
                var middle = (rowTop + rowBottom) / 2;
                // Marks the second row when the rule above it spans the full grid width within 2
                // pixels. Only the lower part of its cells keeps words.
                var isNestedHeaderRow = rowIndex == 1 && component.Horizontal.Any(segment =>
                    Math.Abs(segment.Coordinate - rowTop) <= 2 &&
                    Math.Max(segment.Start, left) <= left + 2 &&
                    Math.Min(segment.End, right) >= right - 2);
                // Converts the row height from pixels to page units, e.g. 40 px of a 2000 px
                // render on a 792-unit page gives 15.84.
                rowHeights.Add((rowBottom - rowTop) / rendered.Height * pageHeight);
                // Builds the cells of one row left to right. A cell widens over each interior
                // boundary that has no qualifying vertical rule.
                for (var start = 0; start < vertical.Length - 1;)
                {
                    var span = 1;
                    while (start + span < vertical.Length - 1)
                    {
                        var divider = vertical[start + span];
                        // A divider counts for this row when a segment at its coordinate begins by
                        // the row top (clipped to the grid top), reaches at least the row middle,
                        // and meets the minimum length.
                        if (component.Vertical.Any(segment =>
                            Math.Abs(segment.Coordinate - divider) <= 2 &&
                            Math.Max(segment.Start, top) <= rowTop + 2 &&
                            Math.Min(segment.End, bottom) >= middle &&
                            segment.End - segment.Start >= minimumPartialDivider))
                        {
                            break;
                        }

                        span++;
                    }
                    // The cell box is converted to page fractions so it can be compared directly
                    // with word positions.
                    var cellLeft = vertical[start] / rendered.Width;
                    var cellRight = vertical[start + span] / rendered.Width;
                    var cellTop = rowTop / rendered.Height;
                    var cellBottom = rowBottom / rendered.Height;
                    // The first row is always closed above, and the last row is always closed
                    // below. Other edges count as closed only when a rule covers the cell's full
                    // width.
                    var topSpans =
                        rowIndex == 0 || IsClosedHorizontal(rowTop, vertical[start], vertical[start + span]);
                    var bottomSpans =
                        rowIndex == horizontal.Length - 2 ||
                        IsClosedHorizontal(rowBottom, vertical[start], vertical[start + span]);
                    // An open bottom edge with a closed top starts a vertical merge. An open top
                    // edge makes the cell a continuation of the cell above.
                    var verticalMerge = (topSpans, bottomSpans) switch
                    {
                        (true, true) => VerticalMergeKind.None,
                        (true, false) => VerticalMergeKind.Restart,
                        _ => VerticalMergeKind.Continue,
                    };
                    // Keeps words that strictly overlap the cell, so a word that only touches an
                    // edge is left out. In a nested header row, a word must also have its vertical
                    // center in the lower 58% of the cell.
                    var cellWords = words
                        .Where(word =>
                            cellLeft < word.X + word.Width &&
                            cellRight > word.X &&
                            cellTop < word.Y + word.Height &&
                            cellBottom > word.Y)
                        .Where(word => !isNestedHeaderRow ||
                            word.Y + word.Height / 2 >= cellBottom - (cellBottom - cellTop) * 0.58)
                        .OrderBy(word => word.Y).ThenBy(word => word.X).ToArray();
                    if (normalizeOcrText)
                    {
                        cellWords = FitRasterCellText(
                            cellWords,
                            (rowBottom - rowTop) / rendered.Height * pageHeight,
                            pageHeight);
                    }
                    // Column is the index of the cell's left boundary, so a spanned cell takes the
                    // index of its first column.
                    cells.Add(new ConversionTableCell(rowIndex, start, span, cellWords, verticalMerge));
                    start += span;
                }
            }

            // For each merge start, collects the text of the continuation cells directly below it
            // that share the same column and span, and adds up their heights.
            for (var index = 0; index < cells.Count; index++)
            {
                var restart = cells[index];
                if (restart.VerticalMerge != VerticalMergeKind.Restart)
                    continue;
                var mergedWords = restart.Text.ToList();
                var height = rowHeights[restart.Row];
                for (var row = restart.Row + 1; row < rowHeights.Count; row++)
                {
                    var continuationIndex = cells.FindIndex(candidate =>
                        candidate.Row == row &&
                        candidate.Column == restart.Column &&
                        candidate.ColumnSpan == restart.ColumnSpan);
                    // The merge ends at the first row without a matching Continue cell.
                    if (continuationIndex < 0 || cells[continuationIndex].VerticalMerge != VerticalMergeKind.Continue)
                        break;
                    mergedWords.AddRange(cells[continuationIndex].Text);
                    height += rowHeights[row];
                    // Clears the continuation cell's text so the words appear only once, in the
                    // merge start.
                    cells[continuationIndex] = cells[continuationIndex] with { Text = [] };
                }
                // When several all-digit words fall in one merged cell, only the word whose
                // vertical center is nearest the merged block's center is kept.
                if (mergedWords.Count > 1 &&
                    mergedWords.All(word => word.Text.All(char.IsDigit)))
                {
                    var mergedTop = horizontal[restart.Row] / rendered.Height;
                    var mergedBottom = mergedTop + height / pageHeight;
                    var center = (mergedTop + mergedBottom) / 2;
                    mergedWords = [mergedWords.MinBy(word => Math.Abs(word.Y + word.Height / 2 - center))];
                }
                // Text is refitted using the summed height, so a tall merged cell can take a
                // larger size than one row alone.
                cells[index] = restart with
                {
                    Text = normalizeOcrText
                    ? FitRasterCellText(
                        mergedWords.OrderBy(word => word.Y).ThenBy(word => word.X).ToArray(),
                        height,
                        pageHeight)
                    : mergedWords.OrderBy(word => word.Y).ThenBy(word => word.X).ToArray()
                };
            }

            // Runs only when OCR normalization is on. It fills an empty single-column header when
            // every body word below it is digits.
            for (var column = 0; normalizeOcrText && column < vertical.Length - 1; column++)
            {
                var quantityIndex = cells.FindIndex(cell =>
                    cell.Row == 0 && cell.Column == column && cell.ColumnSpan == 1 && cell.Text.Count == 0);
                if (quantityIndex < 0)
                    continue;
                var source = cells.Where(cell =>
                    cell.Row > 0 && cell.Column == column && cell.ColumnSpan == 1 &&
                    cell.VerticalMerge != VerticalMergeKind.Continue).SelectMany(cell => cell.Text)
                    .Select(word => word.Text).ToArray();
                // Requires at least two source words. An empty string passes the digit test,
                // because All is true on no characters.
                if (source.Length < 2 || source.Any(value => !value.All(char.IsDigit)))
                    continue;
                var headerLeft = vertical[column] / rendered.Width;
                var width = (vertical[column + 1] - vertical[column]) / rendered.Width;
                var headerTop = horizontal[0] / rendered.Height;
                var height = (horizontal[1] - horizontal[0]) / rendered.Height;
                // The label box is inset 15% from the sides and 25% from the top and bottom of the
                // header cell. Its size is the first row height times 0.55, clamped to 7.5..10.5.
                cells[quantityIndex] = cells[quantityIndex] with
                {
                    Text =
                    [
                        new ConversionText("QTY", headerLeft + width * 0.15, headerTop + height * 0.25, width * 0.7, height * 0.5,
                            "Arial", Math.Clamp(rowHeights[0] * 0.55, 7.5, 10.5), true, false, "000000", false),
                    ],
                };
            }

            // Each lookup returns -1 when OCR normalization is off or when no header matches.
            var itemColumn = normalizeOcrText ? ColumnMatching("ITEMBARANG") : -1;
            var quantityColumn = normalizeOcrText ? ColumnMatching("JUMLAH") : -1;
            var numberColumn = normalizeOcrText ? ColumnMatching("NO") : -1;
            if (itemColumn >= 0 && quantityColumn >= 0 && numberColumn >= 0)
            {
                // Finds the first body row whose quantity cell holds only single ASCII digits
                // while its number and item cells are empty. FirstOrDefault yields 0 when no row
                // qualifies, and because the range starts at 1, 0 means none.
                var row = Enumerable.Range(1, rowHeights.Count - 1)
                    .FirstOrDefault(candidate =>
                        cells.Exists(cell =>
                            cell.Row == candidate && cell.Column == quantityColumn && cell.ColumnSpan == 1 &&
                            cell.Text.Count > 0 &&
                            cell.Text.All(word => word.Text.Length == 1 && char.IsAsciiDigit(word.Text[0]))) &&
                        !cells.Exists(cell =>
                            cell.Row == candidate && cell.Column == numberColumn && cell.ColumnSpan == 1 &&
                            cell.Text.Count > 0) &&
                        !cells.Exists(cell =>
                            cell.Row == candidate && cell.Column == itemColumn && cell.ColumnSpan == 1 &&
                            cell.Text.Count > 0));
                if (row > 0)
                {
                    var cellIndex = cells.FindIndex(cell =>
                        cell.Row == row && cell.Column == itemColumn && cell.ColumnSpan == 1);
                    if (cellIndex >= 0)
                    {
                        // Places the inserted label at the left of the item cell, 4% in from its
                        // edge and covering the middle 56% of the row height.
                        var itemLeft = vertical[itemColumn] / rendered.Width;
                        var width = (vertical[itemColumn + 1] - vertical[itemColumn]) / rendered.Width;
                        var itemTop = horizontal[row] / rendered.Height;
                        var height = (horizontal[row + 1] - horizontal[row]) / rendered.Height;
                        cells[cellIndex] = cells[cellIndex] with
                        {
                            Text =
                            [
                                new ConversionText("PC", itemLeft + width * 0.04, itemTop + height * 0.22, width * 0.2,
                                    height * 0.56, "Arial", Math.Clamp(rowHeights[row] * 0.55, 7.5, 10.5),
                                    false, false, "000000", false),
                            ],
                        };
                    }
                }
            }

            // This is the median row height, or the upper median when the count is even. For
            // heights [10, 12, 40, 11], sorting gives [10, 11, 12, 40], so index 2 gives 12. The
            // maximum, 40, is greater than 36, so the table has an oversized row.
            double typicalRowHeight = rowHeights.Order().ElementAt(rowHeights.Count / 2);
            var hasOversizedRow = rowHeights.Max() > typicalRowHeight * 3;
            if (normalizeOcrText && hasOversizedRow)
            {
                // When OCR normalization is on and the table has an oversized row, text is cleared
                // from every row taller than twice the median.
                var directlyRenderedRows = rowHeights
                    .Select((height, index) => (height, index))
                    .Where(item => item.height > typicalRowHeight * 2)
                    .Select(item => item.index).ToHashSet();
                for (var index = 0; index < cells.Count; index++)
                {
                    if (directlyRenderedRows.Contains(cells[index].Row))
                        cells[index] = cells[index] with { Text = [] };
                }
            }
            // Bounds are page fractions, and column widths are each pair of adjacent boundaries
            // scaled to page units.
            result.Add(new ConversionTable(
                left / rendered.Width,
                top / rendered.Height,
                (right - left) / rendered.Width,
                (bottom - top) / rendered.Height,
                vertical.Zip(vertical.Skip(1), (start, end) => (end - start) / rendered.Width * pageWidth).ToArray(),
                rowHeights,
                cells,
                normalizeOcrText && !hasOversizedRow,
                true,
                false));
        }
        return result.OrderBy(table => table.Y).ThenBy(table => table.X).ToArray();

        // Finds the root with path halving: each step points a node at its grandparent, which
        // shortens later searches.
        int Find(int value)
        {
            while (parent[value] != value)
            {
                parent[value] = parent[parent[value]];
                value = parent[value];
            }

            return value;
        }

        // Attaches the second root under the first, so a set's root is always one of its indices.
        void Union(int first, int second)
        {
            var firstRoot = Find(first);
            var secondRoot = Find(second);
            if (firstRoot != secondRoot)
                parent[secondRoot] = firstRoot;
        }

        // Creates the lists the first time a root is seen. Because the tuple holds list
        // references, adding to the local copy still updates the stored entry.
        void AddToComponent(int root, RasterSegment segment, bool horizontal)
        {
            if (!components.TryGetValue(root, out var component))
            {
                component = ([], []);
                components[root] = component;
            }

            (horizontal ? component.Horizontal : component.Vertical).Add(segment);
        }

        // Keeps only the words that no longer, vertically aligned, mostly overlapping word
        // overshadows, then gives all of them one font size.
        ConversionText[] FitRasterCellText(ConversionText[] cellWords, double rowHeight, double fullPageHeight)
        {
            if (cellWords.Length == 0) return cellWords;
            // A detected OCR row can span a narrow item cell containing
            // staggered labels. Keep the words overlapping the largest label.
            cellWords = cellWords.Where(word => !cellWords.Any(other =>
                !ReferenceEquals(word, other) &&
                other.Text.Length > word.Text.Length &&
                Math.Abs(word.Y + word.Height / 2 - (other.Y + other.Height / 2)) <=
                    Math.Max(word.Height, other.Height) * 0.5 &&
                Math.Max(0, Math.Min(word.X + word.Width, other.X + other.Width) -
                    Math.Max(word.X, other.X)) >= Math.Min(word.Width, other.Width) * 0.5)).ToArray();
            var cellLines = CreateConversionLines(cellWords);
            var maximumSize = Math.Clamp(rowHeight * 0.7, 7.5, 11);
            var lines = Math.Max(1, cellLines.Count);
            const double lineHeightRatio = 1.08;
            // Shares 82% of the row height among the lines, at a line height of 1.08 times the
            // font size.
            var fittedSize = rowHeight * 0.82 / (lines * lineHeightRatio);
            // Keep a family of raster cells at one typographic size instead of
            // producing a visibly larger quantity cell when its rendered row is
            // slightly taller.
            var preferredSize = Math.Clamp(rowHeight * 0.55, 7.5, 10.5);
            // For example, when rowHeight is 20, the maximum is 11, one line fits 15.19, and the
            // preferred size is 10.5, giving 10.5. With three lines the fitted size falls to about
            // 5.06, which is then used.
            var uniformSize = Math.Clamp(Math.Min(preferredSize, fittedSize), 5, Math.Max(5, maximumSize));
            return cellWords.Select(word => word with { FontSize = uniformSize }).ToArray();
        }
    }

    /// <summary>
    /// Horizontal runs are scanned along each pixel row and must cover 3% of the width. Vertical
    /// runs are scanned along each pixel column and must cover 2.5% of the height.
    /// </summary>
    private static IReadOnlyList<RasterSegment> FindRasterSegments(RenderedPage page, bool horizontal)
    {
        var fixedLimit = horizontal ? page.Height : page.Width;
        var variableLimit = horizontal ? page.Width : page.Height;
        var minimumLength = variableLimit * (horizontal ? 0.03 : 0.025);
        var segments = new List<RasterSegment>();
        for (var fixedIndex = 0; fixedIndex < fixedLimit; fixedIndex++)
        {
            var start = -1;
            var end = -1;
            for (var variableIndex = 0; variableIndex < variableLimit; variableIndex++)
            {
                var x = horizontal ? variableIndex : fixedIndex;
                var y = horizontal ? fixedIndex : variableIndex;
                if (IsDark(page, x, y))
                {
                    if (start < 0)
                        start = variableIndex;
                    end = variableIndex;
                    continue;
                }
                // Up to four light pixels in a row are bridged. With dark pixels at 10..20, the
                // run stays open through 24 and closes at 25 only if that pixel is light.
                if (start >= 0 && variableIndex - end > 4)
                {
                    if (end - start + 1 >= minimumLength)
                    {
                        segments.Add(new RasterSegment(fixedIndex, start, end));
                    }
                    start = -1;
                    end = -1;
                }
            }
            // Saves a run that is still open at the bitmap edge.
            if (start >= 0 && end - start + 1 >= minimumLength)
            {
                segments.Add(new RasterSegment(fixedIndex, start, end));
            }
        }
        return MergeRasterSegments(segments);
    }

    private static IReadOnlyList<RasterSegment> MergeRasterSegments(
        IReadOnlyList<RasterSegment> segments)
    {
        // Rasterisation can split one visual rule into two adjacent
        // one- or two-pixel runs. Joining nearby collinear runs keeps the
        // grid detector robust without accepting isolated noise.
        var merged = new List<RasterSegment>();
        // Because input is sorted by coordinate, FindLastIndex picks the most recent merged run
        // within 3 pixels whose range overlaps or lies within 5 pixels.
        foreach (var segment in segments.OrderBy(segment => segment.Coordinate))
        {
            var existing = merged.FindLastIndex(candidate =>
                Math.Abs(candidate.Coordinate - segment.Coordinate) <= 3 &&
                Math.Min(candidate.End, segment.End) >= Math.Max(candidate.Start, segment.Start) - 5);
            if (existing < 0)
            {
                merged.Add(segment);
                continue;
            }
            var previous = merged[existing];
            // The merged coordinate is the average of the two, and its extent is their union.
            merged[existing] = new RasterSegment(
                (previous.Coordinate + segment.Coordinate) / 2,
                Math.Min(previous.Start, segment.Start),
                Math.Max(previous.End, segment.End));
        }
        return merged;
    }

    /// <summary>
    /// Sorted coordinates join the most recent group whose running average is within 4 pixels. For
    /// example, 100, 102 and 105 form one group (105 is 4 from the average of 101), giving 102.33.
    /// </summary>
    private static double[] GroupRasterCoordinates(IEnumerable<RasterSegment> segments)
    {
        var groups = new List<List<double>>();
        foreach (var coordinate in segments.Select(segment => segment.Coordinate).Order())
        {
            var group = groups.LastOrDefault(candidate =>
                Math.Abs(candidate.Average() - coordinate) <= 4);
            if (group is null)
            {
                group = [];
                groups.Add(group);
            }
            group.Add(coordinate);
        }
        return groups.Select(group => group.Average()).ToArray();
    }

    /// <summary>
    /// True when a dark rule crosses the word's box: some pixel row inside it is dark across at
    /// least 90% of the word's width. Such words get a white background so the rule does not strike
    /// through them.
    /// </summary>
    private static bool NeedsRuleKnockout(RenderedPage rendered, ConversionText word)
    {
        // The pixel box is clamped to the bitmap and is always at least one pixel wide and tall.
        var left = Math.Clamp((int)Math.Floor(word.X * rendered.Width), 0, rendered.Width - 1);
        var right = Math.Clamp((int)Math.Ceiling((word.X + word.Width) * rendered.Width), left + 1, rendered.Width);
        var top = Math.Clamp((int)Math.Floor(word.Y * rendered.Height), 0, rendered.Height - 1);
        var bottom = Math.Clamp((int)Math.Ceiling((word.Y + word.Height) * rendered.Height), top + 1, rendered.Height);
        for (var y = top; y < bottom; y++)
        {
            var dark = 0;
            for (var x = left; x < right; x++)
                if (IsDark(rendered, x, y)) dark++;
            if (dark >= (right - left) * 0.9) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads 4-byte pixels in blue, green, red, alpha order and blends them over white using
    /// integer math. A pixel is dark when the channel sum is below 590 of 765. For example, opaque
    /// gray 196 sums to 588, and black at alpha 128 gives 127 per channel.
    /// </summary>
    private static bool IsDark(RenderedPage page, int x, int y)
    {
        var offset = y * page.Stride + x * 4;
        var alpha = page.Pixels[offset + 3];
        var blue = (page.Pixels[offset] * alpha + 255 * (255 - alpha)) / 255;
        var green = (page.Pixels[offset + 1] * alpha + 255 * (255 - alpha)) / 255;
        var red = (page.Pixels[offset + 2] * alpha + 255 * (255 - alpha)) / 255;
        return red + green + blue < 590;
    }

}
