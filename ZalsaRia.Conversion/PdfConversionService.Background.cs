/*
 * Splits a rendered page bitmap into a background with text, table areas and graphics painted
 * over, plus separate PNG crops of the graphic regions. Each erased rectangle is filled with a
 * color sampled just outside its edges. Long dark horizontal and vertical runs inside the
 * line-protection tables are left untouched, so ruled table lines survive. Order matters in
 * RemoveTextFromBackground: text and tables are erased first, then a corrected background is
 * encoded, then images are erased, then graphics are cropped from a later snapshot. The remaining
 * helpers convert units, compare OCR word boxes, group column centers, write output through a
 * temporary file and log memory use.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using Path = System.IO.Path;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    /// <summary>
    /// Region coordinates are fractions of the page and are scaled by the bitmap's pixel size. The
    /// result holds the final background, a corrected background with only text and tables removed,
    /// and the cropped graphics.
    /// </summary>
    private static BackgroundExtraction RemoveTextFromBackground(
        RenderedPage rendered,
        IEnumerable<ConversionText> visibleText,
        IEnumerable<ConversionText> regionsToErase,
        IEnumerable<ConversionImage> imagesToErase,
        IEnumerable<ConversionRegion> graphicRegions,
        IEnumerable<ConversionRegion> tableRegions,
        IEnumerable<ConversionTable> lineProtectionTables,
        int textErasePadding,
        bool combineNearbyTextRegions)
    {
        // Works on a copy, so every erase below writes only to this local buffer.
        var pixels = rendered.Pixels.ToArray();
        // Null when no protection tables are given, and then Erase paints every pixel in its
        // rectangle.
        var protectedLines = ProtectedLines(rendered, lineProtectionTables);
        // Text listed in both inputs is erased once.
        var eraseRegions = regionsToErase.Concat(visibleText).Distinct().ToArray();
        var clusters = new List<ConversionText>();
        // Without combining, each word is erased as its own rectangle.
        if (!combineNearbyTextRegions)
        {
            clusters.AddRange(eraseRegions);
        }
        else
        foreach (var line in CreateConversionLines(eraseRegions))
        {
            // Each line is split into clusters of words that sit close together, taken in the
            // line's word order.
            var cluster = new List<ConversionText>();
            foreach (var word in line.Words)
            {
                if (cluster.Count > 0)
                {
                    var previous = cluster[^1];
                    var gap = word.X - previous.X - previous.Width;
                    // The allowed gap is at least 0.02 of the page width, or three times the
                    // taller word's height. With heights 0.01 and 0.012, the limit is 0.036, so a
                    // gap of 0.04 closes the cluster.
                    var maximumGap = Math.Max(0.02, Math.Max(word.Height, previous.Height) * 3);
                    if (gap > maximumGap)
                    {
                        // The cluster becomes one bounding rectangle, so the space between nearby
                        // words is erased too.
                        clusters.Add(CreateEraseRegion(cluster));
                        cluster.Clear();
                    }
                }

                cluster.Add(word);
            }

            if (cluster.Count > 0)
            {
                clusters.Add(CreateEraseRegion(cluster));
            }
        }

        foreach (var region in clusters)
        {
            // textErasePadding adds that many pixels on every side of the rectangle.
            Erase(region.X, region.Y, region.Width, region.Height, textErasePadding);
        }
        foreach (var region in tableRegions)
        {
            // Table regions always get a fixed 3-pixel padding.
            Erase(region.X, region.Y, region.Width, region.Height, 3);
        }
        // This snapshot still shows images and graphics, because they are erased only after it is
        // taken.
        var correctedBackground = new RenderedPage(pixels.ToArray(), rendered.Width, rendered.Height, rendered.Stride);
        var correctedBackgroundPng = PngEncoder.EncodeOpaque(correctedBackground);

        foreach (var image in imagesToErase)
        {
            Erase(image.X, image.Y, image.Width, image.Height, 2);
        }
        var croppedGraphics = new List<ConversionImage>();
        // Non-foreground regions come first because false sorts before true. Within each group,
        // larger areas come first, so containers are handled before the objects inside them.
        var orderedRegions = graphicRegions
            .OrderBy(region => region.IsForegroundObject)
            .ThenByDescending(region => region.Width * region.Height)
            .ToArray();
        var canPromoteForegroundObjects = orderedRegions.Any(region => region.IsForegroundObject);
        // The graphic source is a snapshot taken before any graphic region is erased, so later
        // crops still see pixels that earlier regions already painted over in the working buffer.
        // This holds without foreground objects too, where a smaller region inside a larger one
        // is cropped after the larger one's erase.
        var graphicSource = pixels.ToArray();

        foreach (var region in orderedRegions)
        {
            // Left and top are floored, and right and bottom are ceiled, so partly covered pixels
            // are included. Right and bottom are clamped to at least one pixel past left and top.
            // For example, X=0.25 and Width=0.5 on an 800-pixel page give columns 200 to 600.
            var left = Math.Clamp((int)Math.Floor(region.X * rendered.Width), 0, rendered.Width - 1);
            var top = Math.Clamp((int)Math.Floor(region.Y * rendered.Height), 0, rendered.Height - 1);
            var right = Math.Clamp((int)Math.Ceiling((region.X + region.Width) * rendered.Width), left + 1, rendered.Width);
            var bottom = Math.Clamp((int)Math.Ceiling((region.Y + region.Height) * rendered.Height), top + 1, rendered.Height);
            var cropWidth = right - left;
            var cropHeight = bottom - top;
            // The crop is tightly packed at 4 bytes per pixel, in the same B, G, R, A order as the
            // source.
            var crop = new byte[cropWidth * cropHeight * 4];
            for (var row = 0; row < cropHeight; row++)
            {
                // Copies row by row, because source rows are Stride bytes apart while crop rows
                // are exactly cropWidth * 4.
                Buffer.BlockCopy(graphicSource, (top + row) * rendered.Stride + left * 4, crop, row * cropWidth * 4, cropWidth * 4);
            }

            // Paints a contained foreground object's area inside this crop with the background
            // sampled around it, so the object is not duplicated in the container's image. The
            // child bounds are clamped to the crop.
            void PaintNestedRegion(ConversionRegion child)
            {
                var childLeft = Math.Clamp((int)Math.Floor(child.X * rendered.Width), left, left + cropWidth);
                var childTop = Math.Clamp((int)Math.Floor(child.Y * rendered.Height), top, top + cropHeight);
                var childRight = Math.Clamp((int)Math.Ceiling((child.X + child.Width) * rendered.Width), childLeft, left + cropWidth);
                var childBottom = Math.Clamp((int)Math.Ceiling((child.Y + child.Height) * rendered.Height), childTop, top + cropHeight);
                var fill = SampleBackground(graphicSource, rendered, childLeft, childTop, childRight, childBottom);
                for (var y = childTop; y < childBottom; y++)
                {
                    for (var x = childLeft; x < childRight; x++)
                    {
                        // The offset is relative to the crop, not to the page.
                        var offset = ((y - top) * cropWidth + x - left) * 4;
                        crop[offset] = fill.B;
                        crop[offset + 1] = fill.G;
                        crop[offset + 2] = fill.R;
                        crop[offset + 3] = fill.A;
                    }
                }
            }

            // Foreground objects come later in the order and are cropped separately, so they are
            // blanked out of any container that holds them.
            if (canPromoteForegroundObjects && !region.IsForegroundObject)
            {
                foreach (var child in orderedRegions.Where(child => child.IsForegroundObject && ContainsGraphicRegion(region, child)))
                {
                    PaintNestedRegion(child);
                }
            }
            else if (canPromoteForegroundObjects && !MakeBackgroundTransparent())
            {
                // A foreground object with too few non-background pixels is erased from the page
                // and not emitted as an image.
                Erase(region.X, region.Y, region.Width, region.Height, 1);
                continue;
            }

            // The image keeps the region's fractional rectangle, not the pixel-rounded crop
            // bounds.
            croppedGraphics.Add(new ConversionImage(
                PngEncoder.Encode(new RenderedPage(crop, cropWidth, cropHeight, cropWidth * 4)),
                region.X,
                region.Y,
                region.Width,
                region.Height,
                region.IsForegroundObject));
            // Erased only after its crop is taken; the crop reads from graphicSource, so this does
            // not affect it.
            Erase(region.X, region.Y, region.Width, region.Height, 1);

            // Runs only for foreground objects. It also changes the crop, making near-background
            // pixels transparent, so an emitted foreground image has a see-through background.
            bool MakeBackgroundTransparent()
            {
                var fill = SampleBackground(graphicSource, rendered, left, top, right, bottom);
                int changedPixels = 0;
                for (int offset = 0; offset < crop.Length; offset += 4)
                {
                    var blue = crop[offset];
                    var green = crop[offset + 1];
                    // A pixel within 28 of the sampled color in every channel counts as
                    // background.
                    if (Math.Abs(crop[offset + 2] - fill.R) <= 28 &&
                        Math.Abs(green - fill.G) <= 28 &&
                        Math.Abs(blue - fill.B) <= 28)
                    {
                        crop[offset + 3] = 0;
                    }
                    else if (crop[offset + 3] >= 24)
                    {
                        changedPixels++;
                    }
                }

                // Needs at least 8 pixels, or one in 500 of the crop. A 400x300 crop needs 240.
                return changedPixels >= Math.Max(8, cropWidth * cropHeight / 500);
            }
        }

        // Samples its fill from the working buffer, so it sees the results of earlier erases.
        void Erase(double x, double y, double width, double height, int erasePadding)
        {
            var left = Math.Clamp((int)Math.Floor(x * rendered.Width) - erasePadding, 0, rendered.Width - 1);
            var top = Math.Clamp((int)Math.Floor(y * rendered.Height) - erasePadding, 0, rendered.Height - 1);
            var right = Math.Clamp((int)Math.Ceiling((x + width) * rendered.Width) + erasePadding, left + 1, rendered.Width);
            var bottom = Math.Clamp((int)Math.Ceiling((y + height) * rendered.Height) + erasePadding, top + 1, rendered.Height);
            var fill = SampleBackground(pixels, rendered, left, top, right, bottom);
            for (var row = top; row < bottom; row++)
            {
                for (var column = left; column < right; column++)
                {
                    // Pixels on protected table rules are skipped, so grid lines stay on the
                    // background.
                    if (protectedLines == null || !protectedLines[row * rendered.Width + column])
                    {
                        var offset = row * rendered.Stride + column * 4;
                        pixels[offset] = fill.B;
                        pixels[offset + 1] = fill.G;
                        pixels[offset + 2] = fill.R;
                        pixels[offset + 3] = fill.A;
                    }
                }
            }
        }

        // Only the geometry matters to Erase, so the other fields are left empty or at defaults.
        ConversionText CreateEraseRegion(IReadOnlyList<ConversionText> cluster)
        {
            var left = cluster.Min(item => item.X);
            var top = cluster.Min(item => item.Y);
            var right = cluster.Max(item => item.X + item.Width);
            var bottom = cluster.Max(item => item.Y + item.Height);
            return new ConversionText(string.Empty, left, top, right - left, bottom - top, string.Empty, 0, false, false, "000000", false);
        }

        return new BackgroundExtraction(
            PngEncoder.Encode(new RenderedPage(pixels, rendered.Width, rendered.Height, rendered.Stride)),
            correctedBackgroundPng,
            croppedGraphics);
    }

    /// <summary>
    /// Takes 13 evenly spaced points along each of the four edges, 3 pixels outside the rectangle,
    /// for 52 samples. The fill uses the upper quartile of each channel, which leans toward lighter
    /// colors, and the median alpha.
    /// </summary>
    private static (byte R, byte G, byte B, byte A) SampleBackground(
        byte[] pixels,
        RenderedPage page,
        int left,
        int top,
        int right,
        int bottom)
    {
        var samples = new List<(byte R, byte G, byte B, byte A)>();
        for (var step = 0; step <= 12; step++)
        {
            // With left 100 and right 200, step 6 gives x = 100 + 99 * 6 / 12 = 149.
            var x = left + (right - left - 1) * step / 12;
            var y = top + (bottom - top - 1) * step / 12;
            AddSample(x, top - 3);
            AddSample(x, bottom + 3);
            AddSample(left - 3, y);
            AddSample(right + 3, y);
        }

        void AddSample(int x, int y)
        {
            // Samples that fall off the page are moved to the nearest edge pixel.
            x = Math.Clamp(x, 0, page.Width - 1);
            y = Math.Clamp(y, 0, page.Height - 1);
            var offset = y * page.Stride + x * 4;
            // Colors are composited over white by their alpha, so transparent pixels read as
            // white.
            var alpha = pixels[offset + 3];
            samples.Add((
                Composite(pixels[offset + 2], alpha),
                Composite(pixels[offset + 1], alpha),
                Composite(pixels[offset], alpha),
                alpha));
        }

        if (samples.Count == 0)
        {
            return (255, 255, 255, 0);
        }

        byte Median(IEnumerable<byte> values)
        {
            var ordered = values.Order().ToArray();
            // For 52 samples this takes index 26, the upper of the two middle values.
            return ordered[ordered.Length / 2];
        }

        byte UpperQuartile(IEnumerable<byte> values)
        {
            var ordered = values.Order().ToArray();
            // For 52 samples this takes index 39.
            return ordered[Math.Min(ordered.Length - 1, ordered.Length * 3 / 4)];
        }

        var graphicAlpha = Median(samples.Select(value => value.A));
        var fill = (
            R: UpperQuartile(samples.Select(value => value.R)),
            G: UpperQuartile(samples.Select(value => value.G)),
            B: UpperQuartile(samples.Select(value => value.B)));
        // A mostly transparent surround gives opaque white instead of a faint tint.
        return graphicAlpha >= 16 ? (fill.R, fill.G, fill.B, graphicAlpha) : ((byte)255, (byte)255, (byte)255, (byte)255);
    }

    /// <summary>
    /// Uses strict comparisons, so rectangles that only share an edge do not overlap.
    /// </summary>
    private static bool RectanglesOverlap(
        double x1,
        double y1,
        double width1,
        double height1,
        double x2,
        double y2,
        double width2,
        double height2)
    {
        return x1 < x2 + width2 && x1 + width1 > x2 &&
               y1 < y2 + height2 && y1 + height1 > y2;
    }

    /// <summary>
    /// One point is 12700 EMU, since Office Open XML uses 914400 EMU per inch and there are 72
    /// points per inch.
    /// </summary>
    private static long PointsToEmu(double points) => (long)Math.Round(points * 12700d);

    /// <summary>
    /// One point is 20 twips.
    /// </summary>
    private static int PointsToTwips(double points) => (int)Math.Round(points * 20d);

    /// <summary>
    /// Does nothing without a log. Otherwise it appends the managed heap and working set in MiB.
    /// </summary>
    private void Trace(string message)
    {
        if (_diagnosticLog == null)
        {
            return;
        }

        // The Process handle is disposed when the method returns.
        using var process = Process.GetCurrentProcess();
        _diagnosticLog(
            $"{message} Managed={GC.GetTotalMemory(false) / 1048576} MB; " +
            $"WorkingSet={process.WorkingSet64 / 1048576} MB.");
    }

    private static void WriteSafely(string destination, Action<string> writer)
    {
        var fullPath = Path.GetFullPath(destination);
        var directory = Path.GetDirectoryName(fullPath)
            ?? throw new InvalidOperationException("Invalid output path.");
        // Creates any missing parent folders of the destination.
        Directory.CreateDirectory(directory);

        // Conversion can take noticeable time. Build into a sibling temporary file
        // and move it only after success so a failed save cannot destroy an
        // existing document or partially write the requested output.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            writer(temporaryPath);
            // Replaces any existing file at the destination.
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // Runs when the writer or the move throws, and removes the leftover temporary file.
            // The exception still propagates to the caller.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Refers to the scheme's placeholder color rather than a fixed color value.
    /// </summary>
    internal static SolidFill CreatePlaceholderColorSolidFill() =>
        new(new SchemeColor { Val = SchemeColorValues.PhColor });

    internal static Outline CreatePlaceholderColorOutline() => new(
        CreatePlaceholderColorSolidFill(),
        new PresetDash { Val = PresetLineDashValues.Solid })
    {
        // 12700 EMU is a 1-point line.
        Width = 12700
    };

    /// <summary>
    /// Counts letters and digits, with a penalty for lone "I" or "|". "I" scores 1 - 2 = -1, "|"
    /// scores 0 - 2 = -2, and "Hello" scores 5.
    /// </summary>
    internal static int ComputeRecognizedWordCharacterCount(IEnumerable<OcrWord> words) =>
        words.Sum(word => word.Text.Count(char.IsLetterOrDigit) - (word.Text is "I" or "|" ? 2 : 0));

    /// <summary>
    /// Requires overlap on both axes of at least 35% of the smaller word's size. For widths 10 and
    /// 20, an overlap of 4 passes because 4 &gt;= 3.5.
    /// </summary>
    internal static bool WordsOverlap(OcrWord existing, OcrWord candidate)
    {
        var horizontal = Math.Max(0, Math.Min(existing.X + existing.Width, candidate.X + candidate.Width) -
                                      Math.Max(existing.X, candidate.X));
        var vertical = Math.Max(0, Math.Min(existing.Y + existing.Height, candidate.Y + candidate.Height) -
                                    Math.Max(existing.Y, candidate.Y));
        return horizontal >= Math.Min(existing.Width, candidate.Width) * 0.35 &&
               vertical >= Math.Min(existing.Height, candidate.Height) * 0.35;
    }

    /// <summary>
    /// Edges count as inside.
    /// </summary>
    internal static bool WordCenterIsInside(OcrWord word, double x, double y, double width, double height)
    {
        var centerX = word.X + word.Width / 2.0;
        var centerY = word.Y + word.Height / 2.0;
        return centerX >= x && centerX <= x + width && centerY >= y && centerY <= y + height;
    }

    private sealed partial record ConversionPage(
        double Width,
        double Height,
        byte[] BackgroundPng,
        byte[] CompositeBackgroundPng,
        IReadOnlyList<ConversionText> Text,
        IReadOnlyList<ConversionImage> Images,
        IReadOnlyList<ConversionTable> Tables);

    /// <summary>
    /// Sorts by center. Each value joins the latest column whose mean center is within 1; otherwise
    /// it starts a new one. For centers 10, 10.8 and 11.5, the first two share a mean of 10.4, and
    /// 11.5 starts a new column because 1.1 &gt; 1. Each output column is its mean center plus the
    /// sum of its non-negative densities.
    /// </summary>
    internal static IReadOnlyList<(double Center, double Density)> GetTextColumns(
        IEnumerable<(double Center, double Density)> values)
    {
        var columns = new List<List<(double Center, double Density)>>();
        foreach (var value in values.OrderBy(value => value.Center))
        {
            var column = columns.LastOrDefault(candidate =>
                Math.Abs(candidate.Average(item => item.Center) - value.Center) <= 1);
            if (column == null)
            {
                column = new List<(double Center, double Density)>();
                columns.Add(column);
            }

            column.Add(value);
        }

        return columns
            .Select(column => (
                column.Average(item => item.Center),
                column.Sum(item => Math.Max(0, item.Density))))
            .ToArray();
    }

    /// <summary>
    /// The width and height arguments scale fractional coordinates to page units. The match is
    /// case-insensitive, so a lowercase "i" also qualifies when the glyph is narrower than 55% of
    /// its height.
    /// </summary>
    private static bool IsSplitCapitalI(ConversionText word, double width, double height) =>
        (word.Text.Equals("I", StringComparison.OrdinalIgnoreCase) || word.Text == "|") &&
        word.Width * width < word.Height * height * 0.55;

    /// <summary>
    /// Returns one flag per pixel marking dark horizontal or vertical runs inside each table
    /// rectangle. A run must be at least 72 pixels, or 4% of the page width if that is larger. A
    /// 2000-pixel page needs 80.
    /// </summary>
    private static bool[]? ProtectedLines(RenderedPage page, IEnumerable<ConversionTable> tables)
    {
        var regions = tables.ToArray();
        if (regions.Length == 0)
        {
            return null;
        }

        var protectedLines = new bool[page.Width * page.Height];
        var minimumLength = Math.Max(72, (int)Math.Round(page.Width * 0.04));
        foreach (var table in regions)
        {
            var left = Math.Clamp((int)Math.Floor(table.X * page.Width), 0, page.Width - 1);
            var top = Math.Clamp((int)Math.Floor(table.Y * page.Height), 0, page.Height - 1);
            var right = Math.Clamp((int)Math.Ceiling((table.X + table.Width) * page.Width), left + 1, page.Width);
            var bottom = Math.Clamp((int)Math.Ceiling((table.Y + table.Height) * page.Height), top + 1, page.Height);

            for (var y = top; y < bottom; y++)
            {
                int runStart = -1;
                // The extra pass at x == right is always treated as not dark, so a run that
                // reaches the right edge is still closed and measured.
                for (var x = left; x <= right; x++)
                {
                    var dark = x < right && IsDark(page, x, y);
                    if (dark && runStart < 0)
                    {
                        runStart = x;
                    }

                    if (!dark && runStart >= 0)
                    {
                        if (x - runStart >= minimumLength)
                        {
                            for (var protectedX = runStart; protectedX < x; protectedX++)
                            {
                                protectedLines[y * page.Width + protectedX] = true;
                            }
                        }

                        runStart = -1;
                    }
                }
            }

            // Same scan by columns, to find vertical rules.
            for (var x = left; x < right; x++)
            {
                int runStart = -1;
                for (var y = top; y <= bottom; y++)
                {
                    var dark = y < bottom && IsDark(page, x, y);
                    if (dark && runStart < 0)
                    {
                        runStart = y;
                    }

                    if (!dark && runStart >= 0)
                    {
                        if (y - runStart >= minimumLength)
                        {
                            for (var protectedY = runStart; protectedY < y; protectedY++)
                            {
                                protectedLines[protectedY * page.Width + x] = true;
                            }
                        }

                        runStart = -1;
                    }
                }
            }
        }

        return protectedLines;
    }

    /// <summary>
    /// Blends a channel over white with rounding. A channel of 0 at alpha 128 gives (0 + 32385 +
    /// 127) / 255 = 127.
    /// </summary>
    internal static byte Composite(byte channel, byte alpha) =>
        (byte)((channel * alpha + 255 * (255 - alpha) + 127) / 255);
}
