using DocumentFormat.OpenXml;
using A = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Wordprocessing;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Logging;
using UglyToad.PdfPig.Tokens;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    /// <summary>
    /// Finds picture-like areas in a rendered page and returns each one as a PNG crop placed in
    /// page fractions. It marks 16 px blocks as busy, joins touching busy blocks with a flood fill,
    /// pads each group's box by one block and drops groups that are too small or too sparse. Pixels
    /// are read as 4 bytes each in blue, green, red order. When cropSource is given, it must match
    /// the rendered page's width and height, because every box is measured on the rendered page.
    /// </summary>
    private static IReadOnlyList<ConversionImage> DetectRasterImages(
        RenderedPage rendered,
        RenderedPage? cropSource = null)
    {
        const int blockSize = 16;
        // Rounding up lets a partial block cover the right and bottom edges; a 1000 px wide page
        // gives 63 columns, and the last one spans pixels 992 to 999.
        var columns = (rendered.Width + blockSize - 1) / blockSize;
        var rows = (rendered.Height + blockSize - 1) / blockSize;
        var complex = new bool[rows, columns];
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                var left = column * blockSize;
                var top = row * blockSize;
                var right = Math.Min(rendered.Width, left + blockSize);
                var bottom = Math.Min(rendered.Height, top + blockSize);
                var sampled = 0;
                var colored = 0;
                var dark = 0;
                var nonPaper = 0;
                double luminanceSum = 0;
                double luminanceSquaredSum = 0;
                // Only every second pixel in each direction is read, so a full 16x16 block yields
                // 64 samples and an edge block yields fewer.
                for (var y = top; y < bottom; y += 2)
                {
                    for (var x = left; x < right; x += 2)
                    {
                        var index = y * rendered.Stride + x * 4;
                        var blue = rendered.Pixels[index];
                        var green = rendered.Pixels[index + 1];
                        var red = rendered.Pixels[index + 2];
                        var max = Math.Max(red, Math.Max(green, blue));
                        var min = Math.Min(red, Math.Min(green, blue));
                        // Rec. 601 luma weights turn the BGR sample into one brightness value from
                        // 0 to 255.
                        var luminance = red * 0.299 + green * 0.587 + blue * 0.114;
                        // A sample counts as coloured when its channels differ by at least 18 and
                        // its brightest channel is below 250, so grey text and near-white paper
                        // are left out.
                        if (max - min >= 18 && max < 250)
                            colored++;
                        if (luminance < 165)
                            dark++;
                        if (luminance < 242)
                            nonPaper++;
                        luminanceSum += luminance;
                        luminanceSquaredSum += luminance * luminance;
                        sampled++;
                    }
                }

                if (sampled == 0)
                    continue;
                // The variance is the mean of squares minus the squared mean; for half the samples
                // at 100 and half at 240, the mean is 170 and the variance is 4900.
                var mean = luminanceSum / sampled;
                var variance = luminanceSquaredSum / sampled - mean * mean;
                // A block is busy if at least 12% of samples are coloured, at least 38% are dark,
                // or at least 35% are off-white with a standard deviation of at least 30 (variance
                // 900), which catches grey-scale photos.
                complex[row, column] = colored >= sampled * 0.12 ||
                    dark >= sampled * 0.38 ||
                    (nonPaper >= sampled * 0.35 && variance >= 900);
            }
        }

        // Breadth-first flood fill over the 8 neighbours. A block is marked visited when it is
        // queued, so it enters the queue at most once and belongs to one group only.
        var visited = new bool[rows, columns];
        var images = new List<ConversionImage>();
        for (var startRow = 0; startRow < rows; startRow++)
        {
            for (var startColumn = 0; startColumn < columns; startColumn++)
            {
                if (!complex[startRow, startColumn] || visited[startRow, startColumn])
                    continue;
                var queue = new Queue<(int Column, int Row)>();
                queue.Enqueue((startColumn, startRow));
                visited[startRow, startColumn] = true;
                var minColumn = startColumn;
                var maxColumn = startColumn;
                var minRow = startRow;
                var maxRow = startRow;
                var count = 0;
                while (queue.Count > 0)
                {
                    var (column, row) = queue.Dequeue();
                    count++;
                    minColumn = Math.Min(minColumn, column);
                    maxColumn = Math.Max(maxColumn, column);
                    minRow = Math.Min(minRow, row);
                    maxRow = Math.Max(maxRow, row);
                    for (var dy = -1; dy <= 1; dy++)
                    {
                        for (var dx = -1; dx <= 1; dx++)
                        {
                            if (dx == 0 && dy == 0)
                                continue;
                            var nextColumn = column + dx;
                            var nextRow = row + dy;
                            if (nextColumn < 0 || nextColumn >= columns || nextRow < 0 || nextRow >= rows)
                                continue;
                            if (visited[nextRow, nextColumn] || !complex[nextRow, nextColumn])
                                continue;
                            visited[nextRow, nextColumn] = true;
                            queue.Enqueue((nextColumn, nextRow));
                        }
                    }
                }
                // The fill ratio compares busy blocks with the blocks in the group's bounding box;
                // a diagonal stroke of 10 blocks in a 10x10 box gives 0.1 and is rejected.
                var regionColumns = maxColumn - minColumn + 1;
                var regionRows = maxRow - minRow + 1;
                var fill = (double)count / (regionColumns * regionRows);
                // The box grows by one block on every side, clamped to the page; for minColumn 3
                // and maxColumn 10, the pixel span is 32 to 192.
                var left = Math.Max(0, minColumn * blockSize - blockSize);
                var top = Math.Max(0, minRow * blockSize - blockSize);
                var right = Math.Min(rendered.Width, (maxColumn + 1) * blockSize + blockSize);
                var bottom = Math.Min(rendered.Height, (maxRow + 1) * blockSize + blockSize);
                var width = right - left;
                var height = bottom - top;
                // Groups are rejected if they are narrower than 12% of the page, shorter than 8%,
                // smaller than 1.2% of its area, or less than 32% filled. On a 1000x1400 page, a
                // group must be at least 120 px wide, at least 112 px tall and at least 16800 px²
                // in area.
                if (width < rendered.Width * 0.12 ||
                    height < rendered.Height * 0.08 ||
                    width * height < rendered.Width * rendered.Height * 0.012 ||
                    fill < 0.32)
                {
                    continue;
                }
                var imageSource = cropSource ?? rendered;
                var cropped = new byte[width * height * 4];
                for (var row = 0; row < height; row++)
                {
                    // Rows are copied one at a time because the source stride can be wider than
                    // the row; the crop is packed with a stride of exactly width * 4.
                    Buffer.BlockCopy(
                        imageSource.Pixels,
                        (top + row) * imageSource.Stride + left * 4,
                        cropped,
                        row * width * 4,
                        width * 4);
                }
                images.Add(new ConversionImage(
                    PngEncoder.Encode(
                        new RenderedPage(cropped, width, height, width * 4), 0),
                    (double)left / rendered.Width,
                    (double)top / rendered.Height,
                    (double)width / rendered.Width,
                    (double)height / rendered.Height,
                    false));
            }
        }
        return images;
    }

    /// <summary>
    /// Finds the first table row that is more than three times as tall as the median row. It
    /// returns that row as a region of the page, using the table's X and width; it returns null
    /// when there is no such row.
    /// </summary>
    private static ConversionRegion? GetLargeGraphicRow(ConversionTable table, double pageHeight)
    {
        // With fewer than two rows, no row can stand out from the others.
        if (table.RowHeights.Count < 2)
            return null;

        // For an even count, index Count/2 takes the upper median; for heights [20, 20, 200, 20],
        // the sorted list is [20, 20, 20, 200], so the median is 20 and row 2 is the graphic row.
        var typicalHeight = table.RowHeights
            .Order()
            .ElementAt(table.RowHeights.Count / 2);
        var graphicRow = table.RowHeights
            .ToList()
            .FindIndex(height => height > typicalHeight * 3);
        if (graphicRow < 0)
            return null;

        // The row heights are in page units and are divided by pageHeight, while table.Y is
        // already a fraction; in the example, y is table.Y + 40 / pageHeight.
        var y = table.Y + table.RowHeights.Take(graphicRow).Sum() / pageHeight;
        var height = table.RowHeights[graphicRow] / pageHeight;
        return new ConversionRegion(table.X, y, table.Width, height, false);
    }

    /// <summary>
    /// Crops a fractional box from the rendered page and narrows it horizontally to the widest run
    /// of inked 16 px columns. The vertical extent stays as given, and the result is returned as a
    /// PNG image placed in page fractions.
    /// </summary>
    private static ConversionImage CropRenderedImage(
        RenderedPage rendered,
        double x,
        double y,
        double width,
        double height)
    {
        // With x 0.1, width 0.5 and a 1000 px page, the box spans pixels 100 to 600. The lower
        // bounds of boxLeft + 1 and top + 1 keep the box at least 1 px in size.
        var boxLeft = Math.Clamp((int)Math.Floor(x * rendered.Width), 0, rendered.Width - 1);
        var top = Math.Clamp((int)Math.Floor(y * rendered.Height), 0, rendered.Height - 1);
        var boxRight = Math.Clamp((int)Math.Ceiling((x + width) * rendered.Width), boxLeft + 1, rendered.Width);
        var bottom = Math.Clamp((int)Math.Ceiling((y + height) * rendered.Height), top + 1, rendered.Height);

        // Analyze non-white content in 16 px columns so the crop follows the
        // actual drawing rather than its frame.
        const int analysisBlock = 16;
        const double contentThreshold = 0.18;
        var left = boxLeft;
        var right = boxRight;
        var columnCount = Math.Max(1, (boxRight - boxLeft + analysisBlock - 1) / analysisBlock);
        var complex = new bool[columnCount];
        for (var column = 0; column < columnCount; column++)
        {
            var blockLeft = boxLeft + column * analysisBlock;
            var blockRight = Math.Min(boxRight, blockLeft + analysisBlock);
            var sampled = 0;
            var content = 0;
            // Every fourth pixel in both directions is sampled. A sample counts as ink when any
            // colour channel is below 242.
            for (var pixelY = top; pixelY < bottom; pixelY += 4)
            {
                for (var pixelX = blockLeft; pixelX < blockRight; pixelX += 4)
                {
                    var index = pixelY * rendered.Stride + pixelX * 4;
                    if (rendered.Pixels[index] < 242 ||
                        rendered.Pixels[index + 1] < 242 ||
                        rendered.Pixels[index + 2] < 242)
                    {
                        content++;
                    }
                    sampled++;
                }
            }
            // A column is inked when at least 18% of its samples are ink; the sampled > 0 check
            // keeps an empty column from counting.
            complex[column] = sampled > 0 && content >= sampled * contentThreshold;
        }

        var firstColumn = -1;
        var lastColumn = -1;
        for (var column = 0; column < complex.Length; column++)
        {
            if (!complex[column])
                continue;
            var end = column;
            // A run can cross a gap of one empty column when the column after it is inked. For [T,
            // T, F, T, F, F, T], the runs are 0 to 3 and 6 to 6, and the first run wins.
            while (end + 1 < complex.Length &&
                (complex[end + 1] || (end + 2 < complex.Length && complex[end + 2])))
            {
                end++;
            }
            // The first run is always taken; after it, only a strictly longer run replaces the
            // current one, so on ties the leftmost run wins.
            if (firstColumn < 0 || end - column > lastColumn - firstColumn)
            {
                firstColumn = column;
                lastColumn = end;
            }
            // Jumping to the run's end makes the loop's increment resume just past it, so no
            // column is counted in two runs.
            column = end;
        }
        // If no column is inked, the crop keeps the full box width.
        if (firstColumn >= 0)
        {
            // The run is padded by one block on each side; lastColumn + 2 gives the exclusive end
            // of that block. With firstColumn 2, lastColumn 5 and boxLeft 100, the crop spans 116
            // to 212, clamped to the box.
            left = Math.Max(boxLeft, boxLeft + (firstColumn - 1) * analysisBlock);
            right = Math.Min(boxRight, boxLeft + (lastColumn + 2) * analysisBlock);
        }

        var cropWidth = right - left;
        var cropHeight = bottom - top;
        var pixels = new byte[cropWidth * cropHeight * 4];
        for (var row = 0; row < cropHeight; row++)
        {
            Buffer.BlockCopy(
                rendered.Pixels,
                (top + row) * rendered.Stride + left * 4,
                pixels,
                row * cropWidth * 4,
                cropWidth * 4);
        }
        return new ConversionImage(
            PngEncoder.Encode(new RenderedPage(
                pixels, cropWidth, cropHeight, cropWidth * 4), 0),
            (double)left / rendered.Width,
            (double)top / rendered.Height,
            (double)cropWidth / rendered.Width,
            (double)cropHeight / rendered.Height,
            false);
    }

    /// <summary>
    /// Returns a copy of the page in which each word's box, grown by padding pixels and clamped to
    /// the page, is painted opaque white, so the input page's pixels stay as they were.
    /// </summary>
    private static RenderedPage EraseRasterText(
        RenderedPage rendered,
        IEnumerable<ConversionText> words,
        int padding)
    {
        var pixels = rendered.Pixels.ToArray();
        foreach (var word in words)
        {
            // The clamps keep every box inside the page and at least 1 px in size, even when a
            // word lies partly off the page.
            var left = Math.Clamp((int)Math.Floor(word.X * rendered.Width) - padding, 0, rendered.Width - 1);
            var top = Math.Clamp((int)Math.Floor(word.Y * rendered.Height) - padding, 0, rendered.Height - 1);
            var right = Math.Clamp((int)Math.Ceiling((word.X + word.Width) * rendered.Width) + padding,
                left + 1, rendered.Width);
            var bottom = Math.Clamp((int)Math.Ceiling((word.Y + word.Height) * rendered.Height) + padding,
                top + 1, rendered.Height);
            for (var y = top; y < bottom; y++)
            {
                for (var x = left; x < right; x++)
                {
                    var index = y * rendered.Stride + x * 4;
                    // All four bytes are set, so the alpha byte also becomes fully opaque.
                    pixels[index] = 255;
                    pixels[index + 1] = 255;
                    pixels[index + 2] = 255;
                    pixels[index + 3] = 255;
                }
            }
        }
        return new RenderedPage(pixels, rendered.Width, rendered.Height, rendered.Stride);
    }

    /// <summary>
    /// Turns visible vector paths into padded page-fraction regions. It drops rules and page
    /// frames, merges boxes that touch or lie within 0.01 of each other, and then drops regions
    /// smaller than 6 page units on a side.
    /// </summary>
    private static IReadOnlyList<ConversionRegion> CreateGraphicRegions(
        IReadOnlyList<UglyToad.PdfPig.Graphics.PdfPath> paths,
        double pageWidth,
        double pageHeight,
        bool preserveNestedObjects = false)
    {
        // PDF y grows upward, so Y is 1 minus Top over the page height. A box with Left 72, Top
        // 720 and size 144x72 on a 612x792 page becomes X 0.118, Y 0.091, W 0.235, H 0.091.
        var rawRegions = paths
            .Where(path => !path.IsClipping && (path.IsFilled || path.IsStroked))
            .Select(path => path.GetBoundingRectangle())
            .Where(bounds => bounds != null)
            .Select(bounds => bounds!.Value)
            .Where(bounds => bounds.Width > 0 && bounds.Height > 0)
            .Select(bounds => new ConversionRegion(
                bounds.Left / pageWidth,
                1 - bounds.Top / pageHeight,
                bounds.Width / pageWidth,
                bounds.Height / pageHeight,
                false))
            // Thin horizontal rules and page-sized frames are not graphic objects.
            .Where(region => !(region.Width > .15 && region.Height < .004))
            .Where(region => region.Width < .95 || region.Height < .95)
            .ToList();

        // Each candidate absorbs every merged region its inflated box overlaps and grows to cover
        // them. The loop walks backward so that RemoveAt does not shift regions it has yet to
        // visit.
        var merged = new List<ConversionRegion>();
        foreach (var candidate in rawRegions)
        {
            var region = candidate;
            for (var index = merged.Count - 1; index >= 0; index--)
            {
                var existing = merged[index];
                // With preserveNestedObjects set, a region lying inside another with the 3x area
                // margin stays separate instead of being merged.
                if (preserveNestedObjects &&
                    (ContainsGraphicRegion(existing, region) ||
                     ContainsGraphicRegion(region, existing)))
                    continue;
                if (!RectanglesOverlap(
                    region.X - 0.010,
                    region.Y - 0.010,
                    region.Width + 0.020,
                    region.Height + 0.020,
                    existing.X,
                    existing.Y,
                    existing.Width,
                    existing.Height)) continue;
                var left = Math.Min(region.X, existing.X);
                var top = Math.Min(region.Y, existing.Y);
                var right = Math.Max(region.X + region.Width, existing.X + existing.Width);
                var bottom = Math.Max(region.Y + region.Height, existing.Y + existing.Height);
                region = new ConversionRegion(
                    left,
                    top,
                    right - left,
                    bottom - top,
                    false);
                merged.RemoveAt(index);
            }
            merged.Add(region);
        }

        // The 6-unit minimum is measured in page units, so a 4x20 pt mark is dropped however close
        // it lies to other marks.
        var retained = merged.Where(region =>
                region.Width * pageWidth >= 6 &&
                region.Height * pageHeight >= 6)
            .ToArray();
        // Each region grows by 2 page units per side, clamped to the page. The last flag is true
        // only when nested objects are preserved and some other retained region contains this one.
        return retained
            .Select(region => new ConversionRegion(
                Math.Max(0, region.X - 2 / pageWidth),
                Math.Max(0, region.Y - 2 / pageHeight),
                Math.Min(1 - Math.Max(0, region.X - 2 / pageWidth), region.Width + 4 / pageWidth),
                Math.Min(1 - Math.Max(0, region.Y - 2 / pageHeight), region.Height + 4 / pageHeight),
                preserveNestedObjects && retained.Any(container =>
                    !ReferenceEquals(container, region) &&
                    ContainsGraphicRegion(container, region))))
            .ToArray();
    }

    /// <summary>
    /// The outer region must have at least three times the inner area, so two similar overlapping
    /// boxes never count as nested; the edges may overrun by 0.002.
    /// </summary>
    private static bool ContainsGraphicRegion(ConversionRegion outer, ConversionRegion inner)
        => outer.Width * outer.Height >= inner.Width * inner.Height * 3 &&
            inner.X >= outer.X - .002 && inner.Y >= outer.Y - .002 &&
            inner.X + inner.Width <= outer.X + outer.Width + .002 &&
            inner.Y + inner.Height <= outer.Y + outer.Height + .002;

    /// <summary>
    /// Splits replacement text into lines that share the edit box's height evenly and are placed in
    /// black. Blank lines are not emitted but still keep their slot: for "A\n\nB" in a box 0.09
    /// high, A sits at y and B at y + 0.06.
    /// </summary>
    private static IEnumerable<ConversionText> CreateEditedTextLines(
        string? text,
        double x,
        double y,
        double width,
        double height,
        string fontFamily,
        double fontSize,
        bool bold,
        bool italic)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        // CRLF is replaced first, so it is not counted as two breaks when the lone CR is replaced.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var lineHeight = height / Math.Max(1, lines.Length);
        for (var index = 0; index < lines.Length; index++)
        {
            if (string.IsNullOrWhiteSpace(lines[index]))
                continue;
            yield return new ConversionText(
                lines[index],
                x,
                y + index * lineHeight,
                width,
                lineHeight,
                PdfTextSearchService.NormalizeFontFamily(fontFamily),
                fontSize,
                bold,
                italic,
                "000000",
                false);
        }
    }

    /// <summary>
    /// Applies the edits in order: each one removes the words centred in its box and adds its
    /// replacement lines. A later edit can remove lines added by an earlier one, and a blank
    /// replacement only deletes.
    /// </summary>
    private static void ApplyStoredTextEdits(
        List<ConversionText> words,
        IReadOnlyList<PdfTextEdit>? edits)
    {
        if (edits is null)
            return;
        foreach (var edit in edits)
        {
            words.RemoveAll(word => IsInsideEditRegion(
                word, edit.X, edit.Y, edit.Width, edit.Height));
            words.AddRange(CreateEditedTextLines(
                edit.ReplacementText,
                edit.X,
                edit.Y,
                edit.Width,
                edit.Height,
                edit.FontFamily,
                edit.FontSize,
                edit.Bold,
                edit.Italic));
        }
    }

    private static bool IsInsideEditRegion(
        ConversionText word,
        double x,
        double y,
        double width,
        double height)
    {
        // The test uses the word's centre with a 0.004 margin, so a word that only overlaps the
        // edge of the box is kept.
        var centerX = word.X + word.Width / 2;
        var centerY = word.Y + word.Height / 2;
        return centerX >= x - .004 && centerX <= x + width + .004 &&
            centerY >= y - .004 && centerY <= y + height + .004;
    }

    /// <summary>
    /// Same centre test without a margin; the bounds are inclusive.
    /// </summary>
    private static bool IsInsideRegion(
        ConversionText word,
        double x,
        double y,
        double width,
        double height)
    {
        var centerX = word.X + word.Width / 2;
        var centerY = word.Y + word.Height / 2;
        return centerX >= x && centerX <= x + width &&
            centerY >= y && centerY <= y + height;
    }

    /// <summary>
    /// Decides whether an image holds only text that was also extracted as words. It needs at least
    /// two word centres inside the slightly grown box and enough of the image's width, height and
    /// area covered by those words.
    /// </summary>
    private static bool IsTextCarrierImage(
        ConversionImage image,
        IReadOnlyList<ConversionText> words)
    {
        const double margin = 0.002;
        var regionLeft = Math.Max(0, image.X - margin);
        var regionTop = Math.Max(0, image.Y - margin);
        var regionWidth = Math.Min(1 - regionLeft, image.Width + margin * 2);
        var regionHeight = Math.Min(1 - regionTop, image.Height + margin * 2);
        var wordsInside = words.Where(word =>
            IsInsideRegion(word, regionLeft, regionTop, regionWidth, regionHeight)).ToArray();
        // The size check also keeps the coverage ratios below from dividing by zero.
        if (wordsInside.Length < 2 || image.Width <= 0 || image.Height <= 0)
            return false;

        // An image whose extent is largely spanned and covered by extracted
        // words only carries text that is already editable.
        var contentLeft = Math.Max(image.X, wordsInside.Min(word => word.X));
        var contentTop = Math.Max(image.Y, wordsInside.Min(word => word.Y));
        var contentRight = Math.Min(image.X + image.Width,
            wordsInside.Max(word => word.X + word.Width));
        var contentBottom = Math.Min(image.Y + image.Height,
            wordsInside.Max(word => word.Y + word.Height));
        // The word span is clipped to the image. For a 0.5 x 0.2 image with words spanning 0.4 by
        // 0.1 and a summed area of 0.015, the coverages are 80%, 50% and 15%, so the result is
        // true.
        var horizontalCoverage = Math.Max(0, contentRight - contentLeft) / image.Width;
        var verticalCoverage = Math.Max(0, contentBottom - contentTop) / image.Height;
        // Areas are summed word by word, so overlapping words count twice toward textCoverage.
        var contentArea = wordsInside.Sum(word =>
        {
            var left = Math.Max(image.X, word.X);
            var top = Math.Max(image.Y, word.Y);
            var right = Math.Min(image.X + image.Width, word.X + word.Width);
            var bottom = Math.Min(image.Y + image.Height, word.Y + word.Height);
            return Math.Max(0, right - left) * Math.Max(0, bottom - top);
        });
        var textCoverage = contentArea / (image.Width * image.Height);
        return horizontalCoverage >= .68 && verticalCoverage >= .42 && textCoverage >= .12;
    }

    /// <summary>
    /// A PDF word as conversion text, read the way text search and editing read it: its box,
    /// font, size and colour.
    /// </summary>
    private static ConversionText CreateConversionText(Word word, double pageWidth, double pageHeight)
    {
        var hit = PdfTextSearchService.CreateTextHit(word, pageWidth, pageHeight);
        // The colour is written as six upper-case hex digits in red, green, blue order; (255, 0,
        // 16) gives "FF0010".
        return new ConversionText(hit.Text, hit.X, hit.Y, hit.Width, hit.Height, hit.FontFamily, hit.FontSize,
            hit.Bold, hit.Italic, $"{hit.TextRed:X2}{hit.TextGreen:X2}{hit.TextBlue:X2}", false);
    }

    /// <summary>
    /// Text that can flow into the document: it has visible characters and a box of some size.
    /// </summary>
    private static bool IsFlowingText(ConversionText text) =>
        text.Width > 0 && text.Height > 0 && ConversionTextElements.Count(text.Text) > 0;

    /// <summary>
    /// Groups text into lines from top to bottom. A word joins the latest line whose mean vertical
    /// centre lies within 55% of the word's height, or 0.004 of the page, of its own; each line
    /// holds its words from left to right and spans their boxes.
    /// </summary>
    private static IReadOnlyList<ConversionLine> CreateConversionLines(IEnumerable<ConversionText> words)
    {
        var lines = new List<List<ConversionText>>();
        // Words are sorted by their vertical centre and then by X, so each line fills from the top
        // down.
        foreach (var word in words.OrderBy(word => word.Y + word.Height / 2).ThenBy(word => word.X))
        {
            var center = word.Y + word.Height / 2;
            // The mean centre of each line is recomputed on every call, so a line's position
            // drifts as it grows; the tolerance comes from the incoming word's height. With a mean
            // of 0.102 and a word 0.01 high, the tolerance is 0.0055, so a centre at 0.107 joins.
            var line = lines.LastOrDefault(candidate =>
                Math.Abs(candidate.Average(item => item.Y + item.Height / 2) - center) <= Math.Max(0.004, word.Height * 0.55));
            if (line is null)
            {
                line = [];
                lines.Add(line);
            }
            line.Add(word);
        }
        return lines.Select(line =>
        {
            var top = line.Min(word => word.Y);
            // Words are sorted by X again because a word with a lower centre but smaller X can
            // join after words to its right.
            return new ConversionLine(top, line.Max(word => word.Y + word.Height) - top, line.OrderBy(word => word.X).ToArray());
        }).ToArray();
    }
}
