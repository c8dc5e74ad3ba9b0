/*
 * Converts selected PDF pages into an Excel workbook by building one layout per page and handing
 * the list to the workbook writer. Convert copies the pages into a temporary snapshot PDF, and
 * ExtractLayouts reads it back. For each page it collects words from the PDF text, optionally
 * replaced or topped up by OCR, then applies stored text edits and detects tables. It also gathers
 * embedded images, plus vector-drawing regions cropped from a render with the text painted out.
 * Coordinates are page fractions from 0 to 1 measured from the top-left, and the workbook goes to
 * a temporary file that is then moved over the destination.
 */
using System.Linq;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ZalsaRia.Excel;

public sealed class PdfExcelConversionService
{
    private readonly PdfFileService _files;
    private readonly PdfRenderService _renderer;
    /// <summary>
    /// Optional OCR engine; when it is null the PDF text is always used as is.
    /// </summary>
    private readonly IPdfOcrService? _ocr;

    public PdfExcelConversionService(PdfFileService files, PdfRenderService renderer, IPdfOcrService? ocr = null)
    {
        _files = files;
        _renderer = renderer;
        _ocr = ocr;
    }

    /// <summary>
    /// Throws on a null or empty page list before anything is written. Because of WriteSafely, a
    /// failed conversion leaves any existing file at the destination as it was.
    /// </summary>
    public void Convert(IReadOnlyList<PageReference> pages, string destination, ExcelWorksheetMode mode = ExcelWorksheetMode.OneWorksheetPerPage)
    {
        ArgumentNullException.ThrowIfNull(pages);
        if (pages.Count == 0) throw new ArgumentException("At least one page is required.", nameof(pages));
        WriteSafely(destination, path =>
        {
            // A GUID in the name keeps concurrent conversions from sharing a snapshot, and the
            // finally block deletes it whether or not writing succeeds.
            var snapshot = Path.Combine(Path.GetTempPath(), $"ZalsaRia-excel-{Guid.NewGuid():N}.pdf");
            try { _files.SavePages(pages, snapshot); ExcelWorkbookWriter.Write(ExtractLayouts(snapshot), path, mode); }
            finally { if (File.Exists(snapshot)) File.Delete(snapshot); }
        });
    }

    private IReadOnlyList<ExcelPageLayout> ExtractLayouts(string snapshot)
    {
        using var document = PdfDocument.Open(snapshot);
        var edits = _files.ReadTextEdits(snapshot);
        var layouts = new List<ExcelPageLayout>(document.NumberOfPages);
        for (var pageIndex = 0; pageIndex < document.NumberOfPages; pageIndex++)
        {
            // PdfPig numbers pages from 1, while PageReference and the edits list use zero-based
            // indexes.
            var page = document.GetPage(pageIndex + 1);
            // This single render feeds OCR, table detection, text erasure and graphic cropping.
            var rendered = _renderer.Render(new PageReference(snapshot, pageIndex), 2200);
            var words = page.GetWords()
                .Where(word => !string.IsNullOrWhiteSpace(word.Text))
                .Select(word => FromPdfWord(word, page.Width, page.Height))
                .Where(IsUsefulText).ToList();
            // Without an OCR service nothing replaces the text, so large images are kept.
            var usedOcr = _ocr is not null && ShouldUseOcr(words);
            if (usedOcr && _ocr is not null)
            {
                var ocrWords = _ocr.RecognizeAsync(PngEncoder.Encode(rendered)).GetAwaiter().GetResult()
                    .Where(word => !string.IsNullOrWhiteSpace(word.Text))
                    .Select(word => FromOcrWord(word, page.Height)).Where(IsUsefulText).ToList();
                // OCR replaces the PDF words only when it finds at least 4 words and at least as
                // many as the PDF had. For example, 10 PDF words and 7 OCR words means only the
                // uncovered OCR words are merged in.
                if (ocrWords.Count >= Math.Max(4, words.Count)) words = ocrWords;
                else MergeMissingOcrWords(words, ocrWords);
            }
            // Pages beyond the end of the stored edits list get no edits.
            var pageEdits = pageIndex < edits.Count ? edits[pageIndex] : null;
            if (pageEdits is not null) ApplyEdits(words, pageEdits);
            // Only grids with at least 3 rows and 3 columns count as tables.
            var tables = ExcelLayoutAnalyzer.DetectTables(page, rendered).Where(table => table.Rows.Count >= 3 && table.Columns.Count >= 3).ToArray();
            var sourceImages = page.GetImages().Select(image => FromPdfImage(image, page.Width, page.Height)).OfType<ExcelImage>()
                .Where(image => !usedOcr || image.Width * image.Height < 0.72).ToArray();
            // Text is painted out of a copy of the render so that cropped graphics don't repeat
            // words already placed as cell text.
            var graphicSource = RemoveTextFromGraphics(rendered, words);
            // Path regions that overlap a detected table or a kept embedded image are discarded so
            // the same area isn't emitted twice.
            var graphicRegions = CreateGraphicRegions(page.Paths, page.Width, page.Height)
                .Where(region => !tables.Any(table => RectanglesOverlap(region.X, region.Y, region.Width, region.Height, table.X, table.Y, table.Width, table.Height)))
                .Where(region => !sourceImages.Any(image => RectanglesOverlap(region.X, region.Y, region.Width, region.Height, image.X, image.Y, image.Width, image.Height))).ToArray();
            var graphics = sourceImages.Concat(CropGraphics(graphicSource, graphicRegions)).ToArray();
            // Words are sorted top-to-bottom, then left-to-right.
            layouts.Add(new ExcelPageLayout(page.Width, page.Height, rendered,
                words.OrderBy(word => word.Y).ThenBy(word => word.X).ToArray(), tables, graphics));
        }
        return layouts;
    }

    /// <summary>
    /// Requests OCR for sparse pages (fewer than 12 words) or garbled text. With 100 characters of
    /// which 30 are letters or digits, 30 &lt; 42 gives true.
    /// </summary>
    private static bool ShouldUseOcr(IReadOnlyCollection<ExcelText> words)
    {
        if (words.Count < 12) return true;
        var characters = words.SelectMany(word => word.Text).ToArray();
        return characters.Length != 0 && characters.Count(char.IsLetterOrDigit) < characters.Length * .42;
    }

    /// <summary>
    /// A candidate is added only if its center falls outside every existing word box widened by
    /// 0.003. Added candidates join the target, so later candidates are checked against them too.
    /// </summary>
    private static void MergeMissingOcrWords(List<ExcelText> target, IEnumerable<ExcelText> candidates)
    {
        foreach (var candidate in candidates)
        {
            var centerX = candidate.X + candidate.Width / 2;
            var centerY = candidate.Y + candidate.Height / 2;
            var covered = target.Any(existing => centerX >= existing.X - .003 && centerX <= existing.X + existing.Width + .003 && centerY >= existing.Y - .003 && centerY <= existing.Y + existing.Height + .003);
            if (!covered) target.Add(candidate);
        }
    }

    private static ExcelText FromPdfWord(Word word, double pageWidth, double pageHeight)
    {
        var box = word.BoundingBox; var font = word.FontName ?? word.Letters.FirstOrDefault()?.FontName ?? "Arial";
        var sizes = word.Letters.Where(letter => letter.PointSize > 0).Select(letter => letter.PointSize).Order().ToArray();
        // Takes the median letter size, the upper middle one for an even count; 0 means no letter
        // had a size.
        var letterSize = sizes.Length == 0 ? 0 : sizes[sizes.Length / 2];
        // Estimates a size from the box height: heights above 18 are scaled by .55, those over 10
        // up to 18 are used as is, and smaller ones are scaled by 1.12.
        var lineHeightSize = box.Height > 18 ? box.Height * .55 : box.Height > 10 ? box.Height : box.Height * 1.12;
        // The letter size is trusted unless it exceeds max(3 × estimate, 48). With box height 12,
        // a letter size of 40 is kept, but 60 falls back to 12.
        var fontSize = letterSize > 0 && letterSize <= Math.Max(lineHeightSize * 3, 48) ? letterSize : lineHeightSize;
        var color = "000000";
        var letter = word.Letters.FirstOrDefault();
        static byte ToByte(double value) => (byte)Math.Clamp((int)Math.Round(value * 255), 0, 255);
        // Color comes from the first letter only, with each 0–1 channel scaled to a two-digit hex
        // byte, giving RRGGBB.
        if (letter is not null) { var (r, g, b) = letter.Color.ToRGBValues(); color = $"{ToByte(r):X2}{ToByte(g):X2}{ToByte(b):X2}"; }
        // PDF y grows upward, so 1 − Top/height turns the box top into a downward fraction.
        // Positions are clamped to the page, and font size to 4.5–72.
        return new ExcelText(word.Text, Math.Clamp(box.Left / pageWidth, 0, 1), Math.Clamp(1 - box.Top / pageHeight, 0, 1),
            Math.Clamp(box.Width / pageWidth, 0, 1), Math.Clamp(box.Height / pageHeight, 0, 1),
            NormalizeFont(font), Math.Clamp(fontSize, 4.5, 72), font.Contains("Bold", StringComparison.OrdinalIgnoreCase) || font.Contains("Black", StringComparison.OrdinalIgnoreCase),
            font.Contains("Italic", StringComparison.OrdinalIgnoreCase) || font.Contains("Oblique", StringComparison.OrdinalIgnoreCase), color);
    }

    /// <summary>
    /// OCR coordinates are taken as already normalized, and the size is derived from box height
    /// (×page height ×.78, clamped 6–18). Other styling is fixed to black, non-bold Arial.
    /// </summary>
    private static ExcelText FromOcrWord(OcrWord word, double pageHeight) => new(word.Text, Math.Clamp(word.X, 0, 1), Math.Clamp(word.Y, 0, 1),
        Math.Clamp(word.Width, 0, 1), Math.Clamp(word.Height, 0, 1), "Arial", Math.Clamp(word.Height * pageHeight * .78, 6, 18), false, false, "000000");

    /// <summary>
    /// Returns null for image masks, images with no PNG form and images 1 point or smaller; the
    /// caller's OfType drops these.
    /// </summary>
    private static ExcelImage? FromPdfImage(IPdfImage image, double pageWidth, double pageHeight)
    {
        if (image.IsImageMask || !image.TryGetPng(out var bytes) || bytes.Length == 0) return null;
        var bounds = image.Bounds; if (bounds.Width <= 1 || bounds.Height <= 1) return null;
        return new ExcelImage(bytes, Math.Clamp(bounds.Left / pageWidth, 0, 1), Math.Clamp(1 - bounds.Top / pageHeight, 0, 1),
            Math.Clamp(bounds.Width / pageWidth, 0, 1), Math.Clamp(bounds.Height / pageHeight, 0, 1), false);
    }

    /// <summary>
    /// Works on a copy of the BGRA pixels, filling each word box plus padding (at least 24 px) with
    /// the color sampled around it. Later samples read the already filled array, so earlier fills
    /// affect them.
    /// </summary>
    private static RenderedPage RemoveTextFromGraphics(RenderedPage rendered, IEnumerable<ExcelText> words)
    {
        var pixels = rendered.Pixels.ToArray();
        foreach (var word in words)
        {
            var padding = Math.Max(24, (int)Math.Round(word.FontSize * rendered.Width / 960.0 * .32));
            var left = Math.Clamp((int)Math.Floor(word.X * rendered.Width) - padding, 0, rendered.Width - 1);
            var top = Math.Clamp((int)Math.Floor(word.Y * rendered.Height) - padding, 0, rendered.Height - 1);
            // Clamping right to at least left + 1 keeps every box at least one pixel wide, even
            // for words at the page edge.
            var right = Math.Clamp((int)Math.Ceiling((word.X + word.Width) * rendered.Width) + padding, left + 1, rendered.Width);
            var bottom = Math.Clamp((int)Math.Ceiling((word.Y + word.Height) * rendered.Height) + padding, top + 1, rendered.Height);
            var (r, g, b) = SampleBackground(pixels, rendered, left, top, right, bottom);
            for (var y = top; y < bottom; y++) for (var x = left; x < right; x++)
            {
                var offset = y * rendered.Stride + x * 4; pixels[offset] = b; pixels[offset + 1] = g; pixels[offset + 2] = r; pixels[offset + 3] = 255;
            }
        }
        return new RenderedPage(pixels, rendered.Width, rendered.Height, rendered.Stride);
    }

    /// <summary>
    /// Builds regions from filled or stroked non-clipping paths. It drops thin wide lines (wider
    /// than .15 and shorter than .004) and near-full-page frames (both sides at least .95), then
    /// merges neighbouring shapes into single regions.
    /// </summary>
    private static IReadOnlyList<ExcelGraphicRegion> CreateGraphicRegions(IReadOnlyList<UglyToad.PdfPig.Graphics.PdfPath> paths, double pageWidth, double pageHeight)
    {
        var candidates = paths.Where(path => !path.IsClipping && (path.IsFilled || path.IsStroked)).Select(path => path.GetBoundingRectangle())
            .Where(bounds => bounds.HasValue).Select(bounds => bounds!.Value).Where(bounds => bounds.Width > 0 && bounds.Height > 0)
            .Select(bounds => new ExcelGraphicRegion(bounds.Left / pageWidth, 1 - bounds.Top / pageHeight, bounds.Width / pageWidth, bounds.Height / pageHeight))
            .Where(region => region.Width <= .15 || region.Height >= .004)
            .Where(region => region.Width < .95 || region.Height < .95).ToList();
        var regions = new List<ExcelGraphicRegion>();
        foreach (var original in candidates)
        {
            var current = original;
            // Walks backward so RemoveAt doesn't shift regions not yet visited. Each overlapping
            // neighbour within a 0.01 margin is absorbed into the growing union, unless one region
            // contains the other.
            for (var i = regions.Count - 1; i >= 0; i--)
            {
                var existing = regions[i];
                if (ContainsGraphicRegion(existing, current) || ContainsGraphicRegion(current, existing)) continue;
                if (!RectanglesOverlap(current.X - .01, current.Y - .01, current.Width + .02, current.Height + .02, existing.X, existing.Y, existing.Width, existing.Height)) continue;
                var left = Math.Min(current.X, existing.X); var top = Math.Min(current.Y, existing.Y);
                var right = Math.Max(current.X + current.Width, existing.X + existing.Width);
                var bottom = Math.Max(current.Y + current.Height, existing.Y + existing.Height);
                current = new ExcelGraphicRegion(left, top, right - left, bottom - top);
                regions.RemoveAt(i);
            }
            regions.Add(current);
        }
        // Regions under 6 points in either dimension are discarded.
        var retained = regions.Where(region => region.Width * pageWidth >= 6 && region.Height * pageHeight >= 6).ToArray();
        return retained.Select(region =>
        {
            // Each region is grown by 2 points per side, clipped to the page. The fifth argument
            // marks regions lying inside another retained region; it is tested on the un-grown
            // bounds.
            var outsetX = 2.0 / pageWidth;
            var outsetY = 2.0 / pageHeight;
            var x = Math.Max(0, region.X - outsetX);
            var y = Math.Max(0, region.Y - outsetY);
            var nested = retained.Any(container => !ReferenceEquals(container, region) && ContainsGraphicRegion(container, region));
            return new ExcelGraphicRegion(
                x,
                y,
                Math.Min(1 - x, region.Width + outsetX * 2),
                Math.Min(1 - y, region.Height + outsetY * 2),
                nested);
        }).ToArray();
    }

    /// <summary>
    /// Lazy iterator; its crops are produced when the caller enumerates it at the Concat/ToArray.
    /// Containing regions come first, larger before smaller, then nested ones.
    /// </summary>
    private static IEnumerable<ExcelImage> CropGraphics(
        RenderedPage rendered,
        IEnumerable<ExcelGraphicRegion> regions)
    {
        var ordered = regions.OrderBy(region => region.IsForegroundObject)
            .ThenByDescending(region => region.Width * region.Height).ToArray();
        foreach (var region in ordered)
        {
            var left = Math.Clamp((int)Math.Floor(region.X * rendered.Width), 0, rendered.Width - 1);
            var top = Math.Clamp((int)Math.Floor(region.Y * rendered.Height), 0, rendered.Height - 1);
            var right = Math.Clamp((int)Math.Ceiling((region.X + region.Width) * rendered.Width), left + 1, rendered.Width);
            var bottom = Math.Clamp((int)Math.Ceiling((region.Y + region.Height) * rendered.Height), top + 1, rendered.Height);
            var cropWidth = right - left;
            var cropHeight = bottom - top;
            var crop = new byte[cropWidth * cropHeight * 4];
            for (var row = 0; row < cropHeight; row++)
            {
                // Copies the crop row by row because the render's stride can differ from the
                // crop's tight 4 × width row length.
                Buffer.BlockCopy(rendered.Pixels, (top + row) * rendered.Stride + left * 4, crop, row * cropWidth * 4, cropWidth * 4);
            }
            if (!region.IsForegroundObject)
            {
                foreach (var child in ordered.Where(child =>
                    child.IsForegroundObject && ContainsGraphicRegion(region, child)))
                {
                    // Nested regions are painted out of their container's crop because they are
                    // emitted as separate images.
                    FillContainedGraphic(crop, cropWidth, cropHeight, left, top, child, rendered);
                }
            }
            else if (!HasVisibleContent(crop, cropWidth, cropHeight, left, top, rendered))
            {
                // A nested region with too little content differing from its surroundings yields
                // no image.
                continue;
            }
            var png = PngEncoder.Encode(new RenderedPage(crop, cropWidth, cropHeight, cropWidth * 4));
            yield return new ExcelImage(png, region.X, region.Y, region.Width, region.Height, region.IsForegroundObject);
        }
    }

    /// <summary>
    /// Containment needs the outer area to be at least 3 times the inner area, so two shapes of
    /// similar size never contain each other. Edges are allowed a 0.002 tolerance.
    /// </summary>
    private static bool ContainsGraphicRegion(ExcelGraphicRegion outer, ExcelGraphicRegion inner)
    {
        var outerArea = outer.Width * outer.Height;
        var innerArea = inner.Width * inner.Height;
        const double tolerance = .002;
        return outerArea >= innerArea * 3 && inner.X >= outer.X - tolerance && inner.Y >= outer.Y - tolerance
            && inner.X + inner.Width <= outer.X + outer.Width + tolerance
            && inner.Y + inner.Height <= outer.Y + outer.Height + tolerance;
    }

    /// <summary>
    /// Samples 13 evenly spaced points on each side, 3 px outside the box and clamped to the image,
    /// giving 52 samples. Each is composited over white, and the per-channel upper quartile favours
    /// the lighter background over stray dark marks.
    /// </summary>
    private static (byte Red, byte Green, byte Blue) SampleBackground(
        byte[] pixels, RenderedPage page, int left, int top, int right, int bottom)
    {
        var samples = new List<(byte Red, byte Green, byte Blue)>();
        void Sample(int x, int y)
        {
            x = Math.Clamp(x, 0, page.Width - 1);
            y = Math.Clamp(y, 0, page.Height - 1);
            var offset = y * page.Stride + x * 4;
            var alpha = pixels[offset + 3];
            samples.Add((
                Composite(pixels[offset + 2], alpha),
                Composite(pixels[offset + 1], alpha),
                Composite(pixels[offset], alpha)));
        }
        for (var step = 0; step <= 12; step++)
        {
            // Integer division spreads the points; for left 100 and right 200, step 6 gives 100 +
            // 99 × 6 / 12 = 149.
            var x = left + (right - left - 1) * step / 12;
            var y = top + (bottom - top - 1) * step / 12;
            Sample(x, top - 3); Sample(x, bottom + 3); Sample(left - 3, y); Sample(right + 3, y);
        }
        if (samples.Count == 0) return (255, 255, 255);
        byte UpperQuartile(IEnumerable<byte> values)
        {
            var ordered = values.Order().ToArray();
            return ordered[Math.Min(ordered.Length - 1, ordered.Length * 3 / 4)];
        }
        return (UpperQuartile(samples.Select(value => value.Red)),
            UpperQuartile(samples.Select(value => value.Green)),
            UpperQuartile(samples.Select(value => value.Blue)));
    }

    /// <summary>
    /// Fills a nested region's pixel box, clamped inside the crop, with the background sampled
    /// around it in the full render. Offsets are shifted into crop coordinates.
    /// </summary>
    private static void FillContainedGraphic(
        byte[] crop,
        int cropWidth,
        int cropHeight,
        int cropLeft,
        int cropTop,
        ExcelGraphicRegion child,
        RenderedPage rendered)
    {
        var left = Math.Clamp((int)Math.Floor(child.X * rendered.Width), cropLeft, cropLeft + cropWidth);
        var top = Math.Clamp((int)Math.Floor(child.Y * rendered.Height), cropTop, cropTop + cropHeight);
        var right = Math.Clamp((int)Math.Ceiling((child.X + child.Width) * rendered.Width), left, cropLeft + cropWidth);
        var bottom = Math.Clamp((int)Math.Ceiling((child.Y + child.Height) * rendered.Height), top, cropTop + cropHeight);
        var (red, green, blue) = SampleBackground(rendered.Pixels, rendered, left, top, right, bottom);
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
            {
                var offset = ((y - cropTop) * cropWidth + x - cropLeft) * 4;
                crop[offset] = blue; crop[offset + 1] = green; crop[offset + 2] = red; crop[offset + 3] = 255;
            }
    }

    /// <summary>
    /// Pixels within 28 per channel of the sampled background are made transparent in place, so the
    /// encoded PNG keeps only the shape. Other pixels with alpha at least 24 are counted. A 100 ×
    /// 100 crop needs max(8, 10000 / 500) = 20 such pixels.
    /// </summary>
    private static bool HasVisibleContent(
        byte[] crop,
        int cropWidth,
        int cropHeight,
        int cropLeft,
        int cropTop,
        RenderedPage rendered)
    {
        var (red, green, blue) = SampleBackground(rendered.Pixels, rendered, cropLeft, cropTop, cropLeft + cropWidth, cropTop + cropHeight);
        var visible = 0;
        for (var offset = 0; offset < crop.Length; offset += 4)
        {
            var pixelBlue = crop[offset]; var pixelGreen = crop[offset + 1]; var pixelRed = crop[offset + 2];
            if (Math.Abs(pixelRed - red) <= 28 && Math.Abs(pixelGreen - green) <= 28 && Math.Abs(pixelBlue - blue) <= 28)
                crop[offset + 3] = 0;
            else if (crop[offset + 3] >= 24) visible++;
        }
        return visible >= Math.Max(8, cropWidth * cropHeight / 500);
    }

    /// <summary>
    /// Blends a channel over white with rounding: alpha 255 keeps the channel, and alpha 0 gives
    /// 255. Channel 0 at alpha 128 gives 32512 / 255 = 127.
    /// </summary>
    internal static byte Composite(byte channel, byte alpha)
        => (byte)((channel * alpha + 255 * (255 - alpha) + 127) / 255);
    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not overlap.
    /// </summary>
    private static bool RectanglesOverlap(double x1, double y1, double width1, double height1, double x2, double y2, double width2, double height2)
        => x1 < x2 + width2 && x1 + width1 > x2 && y1 < y2 + height2 && y1 + height1 > y2;

    /// <summary>
    /// Rejects empty boxes, words whose top is below 98.5% of the page height, and long symbol
    /// runs. For example, 20 dashes have 0 letters or digits, below max(2, 4), so they are dropped.
    /// </summary>
    private static bool IsUsefulText(ExcelText word)
    {
        if (word.Width <= 0 || word.Height <= 0 || word.Y > .985) return false;
        var text = word.Text.Trim();
        if (text.Length == 0) return false;
        if (text.Length >= 16 && text.Count(char.IsLetterOrDigit) < Math.Max(2, text.Length / 5)) return false;
        return true;
    }

    private static string NormalizeFont(string font)
    {
        // Removes a leading slash and any subset prefix before '+', so "ABCDEF+Helvetica-Bold"
        // becomes "Helvetica-Bold" and then maps to Arial. Generic names such as F1 also become
        // Arial.
        var normalized = font.Trim().TrimStart('/');
        var plus = normalized.IndexOf('+');
        if (plus >= 0 && plus < normalized.Length - 1) normalized = normalized[(plus + 1)..];
        if (normalized.Length >= 2 && normalized[0] == 'F' && normalized[1..].All(char.IsDigit)) return "Arial";
        if (normalized.Contains("Times", StringComparison.OrdinalIgnoreCase) || normalized.Contains("Georgia", StringComparison.OrdinalIgnoreCase) || normalized.Contains("Garamond", StringComparison.OrdinalIgnoreCase)) return "Times New Roman";
        if (normalized.Contains("Courier", StringComparison.OrdinalIgnoreCase)) return "Courier New";
        if (normalized.Contains("Helvetica", StringComparison.OrdinalIgnoreCase) || normalized.Contains("Arial", StringComparison.OrdinalIgnoreCase)) return "Arial";
        var separator = normalized.IndexOfAny(['-', ',']);
        // Unmapped names are cut at the first '-' or ',' to drop style suffixes; a blank name
        // falls back to Arial.
        return separator > 0 ? normalized[..separator] : string.IsNullOrWhiteSpace(normalized) ? "Arial" : normalized;
    }

    private static void ApplyEdits(List<ExcelText> words, IReadOnlyList<PdfTextEdit> edits)
    {
        foreach (var edit in edits)
        {
            words.RemoveAll(word =>
            {
                var centerX = word.X + word.Width / 2; var centerY = word.Y + word.Height / 2;
                return centerX >= edit.X - .004 && centerX <= edit.X + edit.Width + .004 && centerY >= edit.Y - .004 && centerY <= edit.Y + edit.Height + .004;
            });
            var lines = edit.ReplacementText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var lineHeight = edit.Height / Math.Max(1, lines.Length);
            for (var i = 0; i < lines.Length; i++)
                if (!string.IsNullOrWhiteSpace(lines[i]))
                    words.Add(new ExcelText(lines[i], edit.X, edit.Y + i * lineHeight, edit.Width, lineHeight,
                        NormalizeFont(edit.FontFamily), edit.FontSize, edit.Bold, edit.Italic, "000000"));
        }
    }

    /// <summary>
    /// Writes to a hidden temporary file in the destination folder, then moves it over the
    /// destination with overwrite. If writing or moving fails, the temporary file is deleted. A
    /// path with no parent directory throws.
    /// </summary>
    private static void WriteSafely(string destination, Action<string> writer)
    {
        var destinationPath = Path.GetFullPath(destination);
        var directory = Path.GetDirectoryName(destinationPath) ?? throw new InvalidOperationException("Invalid output path.");
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");
        try { writer(temporary); File.Move(temporary, destinationPath, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
