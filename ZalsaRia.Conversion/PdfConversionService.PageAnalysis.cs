/*
 * Copies the requested pages into a temporary PDF, analyses each page of that copy, and turns it
 * into a ConversionPage holding a cleaned background bitmap, positioned text, tables and images
 * for a Word or PowerPoint writer. For each page it reads words and vector paths with PdfPig and
 * renders the page once. It then chooses between the PDF text layer and OCR text, finds tables and
 * pictures, and erases what will be emitted separately from the background. The collected pages go
 * to the caller's callback only after every page is analysed, and the temporary file is deleted
 * afterwards even if a step throws.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Util;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    /// <summary>
    /// Builds every ConversionPage in memory first and then calls action once with the whole list,
    /// so the writer never sees a partly analysed document. The target changes which fields are
    /// filled: tables only for Word, the composite background only for PowerPoint, and no
    /// backgrounds or images for other targets.
    /// </summary>
    private void WithConversionPages(
        IReadOnlyList<PageReference> pages,
        Action<IReadOnlyList<ConversionPage>> action,
        bool enableOcr,
        ConversionTarget target)
    {
        // A new GUID in each file name lets concurrent conversions in the same temp folder avoid
        // overwriting each other's snapshot.
        var snapshotPath = Path.Combine(
            Path.GetTempPath(),
            $"ZalsaRia-convert-{Guid.NewGuid():N}.pdf");
        try
        {
            Trace($"Preparing snapshot for {pages.Count} page(s).");
            // The snapshot has to be written before it is opened below, and its page numbering
            // (0-based here, 1-based for GetPage) is what pageIndex refers to from here on.
            _files.SavePages(pages, snapshotPath);
            // The using declaration disposes the document when the try block ends, which is before
            // the finally block deletes the file.
            using var document = PdfDocument.Open(snapshotPath);
            // Edits are indexed by snapshot page; the check further down treats a missing entry as
            // "no edits" rather than failing.
            var preservedTextEdits = _files.ReadTextEdits(snapshotPath);

            var conversionPages = new List<ConversionPage>(document.NumberOfPages);
            for (var pageIndex = 0; pageIndex < document.NumberOfPages; pageIndex++)
            {
                Trace($"Analyzing page {pageIndex + 1} of {document.NumberOfPages}.");
                var page = document.GetPage(pageIndex + 1);
                // Blank words are dropped before conversion, and IsFlowingText filters the
                // converted items, so pdfWords holds only the text the rest of the method reasons
                // about.
                var pdfWords = page.GetWords()
                    .Where(static word => !string.IsNullOrWhiteSpace(word.Text))
                    .Select(word => CreateConversionText(word, page.Width, page.Height))
                    .Where(IsFlowingText)
                    .ToList();
                // The page is rasterised once and that bitmap is reused for table detection, OCR,
                // raster image detection and background removal.
                var rendered = _renderer.Render(new PageReference(snapshotPath, pageIndex), 1800);
                var edits = pageIndex < preservedTextEdits.Count
                    ? preservedTextEdits[pageIndex]
                    : null;
                // Clipping paths are ignored because they draw nothing; only filled or stroked
                // paths count toward density.
                var vectorPathCount = page.Paths.Count(static path =>
                    !path.IsClipping && (path.IsFilled || path.IsStroked));
                // Both thresholds must be met: 120 words with 95 drawn paths counts as dense,
                // while 120 words with 40 paths does not.
                var hasDenseVectorGraphics = pdfWords.Count >= 80 && vectorPathCount >= 80;
                // Only Word pages that carry edits and are dense skip analysis; such a page
                // becomes a single opaque bitmap with no text, images, graphics or tables.
                if (target == ConversionTarget.Word &&
                    edits is { Count: > 0 } &&
                    hasDenseVectorGraphics)
                {
                    // ZalsaRia stores replacement text as metadata, while its
                    // page snapshots keep the original content streams. The
                    // faithful rendering already reflects the located edits, so
                    // convert it as a vector-rich background rather than
                    // emitting the replaced body text again.
                    conversionPages.Add(new ConversionPage(
                        page.Width,
                        page.Height,
                        PngEncoder.EncodeOpaque(rendered),
                        [],
                        [],
                        [],
                        []));
                    Trace(
                        $"Completed page {pageIndex + 1} of {document.NumberOfPages} in " +
                        "fidelity-first mode because it contains ZalsaRia text edits.");
                    continue;
                }

                // This is a working copy, so edits and table removal below leave pdfWords
                // untouched for erasure and text-carrier checks.
                var visibleWords = pdfWords.ToList();
                ApplyStoredTextEdits(visibleWords, edits);
                IReadOnlyList<ConversionTable> detectedTables = [];
                var ocrWords = new List<ConversionText>();
                var usedOcr = false;
                // Raster table detection runs on PDF text only when some exists; a textless page
                // keeps an empty table list unless the OCR branch finds one.
                if (visibleWords.Count > 0)
                {
                    detectedTables = DetectRasterTables(
                        rendered,
                        visibleWords,
                        page.Width,
                        page.Height,
                        normalizeOcrText: false);
                }

                // OCR is tried only for pages with no usable PDF text, and only when OCR is
                // enabled and a recogniser is available. The call waits synchronously for the
                // result.
                if (enableOcr && visibleWords.Count == 0 && _ocr is not null)
                {
                    var ocrResults = _ocr.RecognizeAsync(PngEncoder.Encode(rendered)).GetAwaiter().GetResult();
                    ocrWords.AddRange(ocrResults.Select(word => CreateOcrConversionText(word, page.Width, page.Height)));
                    // This pass runs with no words, so it can locate table grids from ruling lines
                    // before any OCR text is trusted.
                    var rasterTables = DetectRasterTables(
                        rendered,
                        [],
                        page.Width,
                        page.Height,
                        normalizeOcrText: true);
                    var combinedOcrResults = ocrResults;
                    if (rasterTables.Count > 0)
                    {
                        // Ruling lines can merge with glyphs and spoil recognition, so a second
                        // OCR pass reads a copy with the table lines painted out.
                        var clearedRender = RemoveRasterTableLines(rendered, rasterTables, halfThickness: 5);
                        var secondaryResults = _ocr.RecognizeAsync(PngEncoder.Encode(clearedRender))
                            .GetAwaiter().GetResult();
                        // ocrWords collects both passes unmerged. It feeds text erasure and
                        // background removal, where duplicates only widen the erased area, while the
                        // merged set drives the visible text.
                        ocrWords.AddRange(secondaryResults.Select(
                            word => CreateOcrConversionText(word, page.Width, page.Height)));
                        combinedOcrResults = MergeOcrWords(
                            ocrResults,
                            secondaryResults,
                            rasterTables,
                            page.Width,
                            page.Height);
                    }

                    // The merged results are converted and filtered in the same way as PDF words,
                    // so both text sources reach the later steps in the same form.
                    var ocrVisibleWords = combinedOcrResults
                        .Select(word => CreateOcrConversionText(word, page.Width, page.Height))
                        .Where(IsFlowingText)
                        .ToList();
                    ocrVisibleWords = ApplyOcrTextStyles(ocrVisibleWords);
                    // Stored edits apply to OCR text too, so replaced wording shows up even on
                    // scanned pages.
                    ApplyStoredTextEdits(ocrVisibleWords, edits);
                    // Tables are detected again using the styled OCR words, and this result
                    // replaces the earlier PDF-text detection.
                    detectedTables = DetectRasterTables(
                        rendered,
                        ocrVisibleWords,
                        page.Width,
                        page.Height,
                        normalizeOcrText: true);
                    // OCR text is adopted only if it looks meaningful: a table was found, at least
                    // 12 words were read, or the target is PowerPoint with any word. Otherwise
                    // visibleWords stays empty and usedOcr stays false.
                    if (detectedTables.Count > 0 || ocrVisibleWords.Count >= 12 ||
                        (target == ConversionTarget.PowerPoint && ocrVisibleWords.Count > 0))
                    {
                        visibleWords = ocrVisibleWords;
                        usedOcr = true;
                    }
                }

                // This snapshot is taken before table words are removed; PowerPoint output and the
                // Word graphic-overlap filter use the full set.
                var allVisibleWords = visibleWords.ToArray();
                // Vector-based table detection is the fallback only when raster detection found
                // nothing.
                IReadOnlyList<ConversionTable> tables = detectedTables.Count > 0
                    ? detectedTables
                    : DetectConversionTables(page, visibleWords);
                // True only for raster-detected tables over real PDF text; in that case words keep
                // their exact positions rather than being reflowed.
                var preserveAbsoluteTextPositions =
                    !usedOcr && detectedTables.Count > 0;
                // For Word these tables are drawn with borders and keep horizontal text placement,
                // because the grid is rebuilt from the raster lines.
                if (target == ConversionTarget.Word && preserveAbsoluteTextPositions)
                {
                    tables = tables
                        .Select(table => table with
                        {
                            HasBorders = true,
                            PreserveHorizontalTextPosition = true
                        })
                        .ToArray();
                }

                if (preserveAbsoluteTextPositions)
                {
                    // Only words copied into table cells are removed, matched by identical text
                    // and geometry within 0.0001. A word whose box differs at all stays in the
                    // free text.
                    var mappedWords = tables
                        .SelectMany(static table => table.Cells)
                        .SelectMany(static cell => cell.Text)
                        .ToArray();
                    visibleWords.RemoveAll(word => mappedWords.Any(mapped =>
                        string.Equals(mapped.Text, word.Text, StringComparison.Ordinal) &&
                        Math.Abs(mapped.X - word.X) < 0.0001 &&
                        Math.Abs(mapped.Y - word.Y) < 0.0001 &&
                        Math.Abs(mapped.Width - word.Width) < 0.0001 &&
                        Math.Abs(mapped.Height - word.Height) < 0.0001));
                }
                else
                {
                    // Otherwise every word inside a table's area is dropped. OCR tables get a
                    // 0.055 margin on each side because recognised boxes can stray outside the
                    // grid.
                    foreach (var table in tables)
                    {
                        const double margin = 0.055;
                        // Coordinates are page fractions clamped to [0,1]: an OCR table at X=0.03
                        // gets left=0, and its width is capped at 1-left.
                        var left = Math.Max(0, table.X - (usedOcr ? margin : 0));
                        var top = Math.Max(0, table.Y - (usedOcr ? margin : 0));
                        var width = Math.Min(1 - left, table.Width + ((usedOcr ? margin : 0) * 2));
                        var height = Math.Min(1 - top, table.Height + ((usedOcr ? margin : 0) * 2));
                        visibleWords.RemoveAll(word => IsInsideRegion(word, left, top, width, height));
                    }
                }

                // Free words near ruling lines get a knocked-out background so leftover line
                // pixels do not show through the text.
                if (preserveAbsoluteTextPositions)
                {
                    visibleWords = visibleWords
                        .Select(word => NeedsRuleKnockout(rendered, word)
                            ? word with { KnockoutBackground = true }
                            : word)
                        .ToList();
                }

                // Large images (80% of the page or more) are dropped when OCR was used, because
                // they are likely the scanned page itself, and images overlapping an edit are
                // dropped in favour of the edited text.
                var extractedImages = page.GetImages()
                    .Select(image => CreateConversionImage(image, page.Width, page.Height))
                    .OfType<ConversionImage>()
                    .Where(image => !usedOcr || image.Width * image.Height < 0.80)
                    .Where(image => edits is null || !edits.Any(edit =>
                        RectanglesOverlap(image.X, image.Y, image.Width, image.Height,
                            edit.X, edit.Y, edit.Width, edit.Height)))
                    .ToList();
                // Only Word separates images that carry text, judged against the original PDF
                // words; other targets treat every extracted image as a picture.
                var textCarrierImages = target == ConversionTarget.Word
                    ? extractedImages
                        .Where(image => IsTextCarrierImage(image, pdfWords))
                        .ToArray()
                    : [];
                var sourceImages = extractedImages
                    .Where(image => !textCarrierImages.Contains(image))
                    .ToList();
                // On OCR pages, pictures are not separate PDF objects, so they are found in the
                // bitmap by comparing a render without table lines against one with the OCR text
                // erased.
                if (usedOcr)
                {
                    var graphicRender = detectedTables.Count > 0
                        ? RemoveRasterTableLines(rendered, detectedTables, halfThickness: 6)
                        : rendered;
                    var textErasedRender = EraseRasterText(rendered, ocrWords, padding: 10);
                    foreach (var rasterImage in DetectRasterImages(graphicRender, textErasedRender))
                    {
                        var image = rasterImage;
                        // If a picture overlaps a table's large graphic row, it is cropped
                        // vertically to that row so table cells above and below are not captured
                        // with it.
                        var tableRow = detectedTables
                            .Select(table => GetLargeGraphicRow(table, page.Height))
                            .OfType<ConversionRegion>()
                            .FirstOrDefault(region => RectanglesOverlap(
                                image.X, image.Y, image.Width, image.Height,
                                region.X, region.Y, region.Width, region.Height));
                        if (tableRow is not null)
                        {
                            // For example, an image spanning Y 0.30–0.60 over a row at 0.35–0.50
                            // is cropped to 0.35–0.50. Images that do not overlap the row
                            // vertically are left uncropped.
                            var imageTop = Math.Max(image.Y, tableRow.Y);
                            var imageBottom = Math.Min(image.Y + image.Height, tableRow.Y + tableRow.Height);
                            if (imageBottom > imageTop)
                            {
                                image = CropRenderedImage(
                                    rendered, image.X, imageTop, image.Width, imageBottom - imageTop);
                            }
                        }

                        // A picture inside a table is kept only if it covers at least 2.5% of the
                        // page: 0.2×0.2=0.04 is kept, while 0.1×0.1=0.01 inside a table is
                        // discarded as cell debris.
                        if (!detectedTables.Any(table => RectanglesOverlap(
                                image.X, image.Y, image.Width, image.Height,
                                table.X, table.Y, table.Width, table.Height)) ||
                            image.Width * image.Height >= 0.025)
                        {
                            sourceImages.Add(image);
                        }
                    }
                }

                var wordRebuildsTableGrid =
                    target == ConversionTarget.Word && preserveAbsoluteTextPositions;
                // Table lines are removed from the background whenever the tables will be drawn
                // again (OCR pages, or Word rebuilding a raster grid), so the lines do not appear
                // twice.
                var backgroundRender = (usedOcr || wordRebuildsTableGrid) && tables.Count > 0
                    ? RemoveRasterTableLines(rendered, tables, halfThickness: wordRebuildsTableGrid ? 6 : 4)
                    : rendered;
                // Vector graphic regions are kept only when they do not overlap a table, an image,
                // an edit or (for Word) any text, so nothing is emitted twice.
                var graphicRegions = CreateGraphicRegions(
                        page.Paths, page.Width, page.Height,
                        preserveNestedObjects: target is ConversionTarget.Word or ConversionTarget.PowerPoint)
                    .Where(region => !tables.Any(table => RectanglesOverlap(
                        region.X, region.Y, region.Width, region.Height, table.X, table.Y, table.Width, table.Height)))
                    .Where(region => !sourceImages
                        .Concat(extractedImages)
                        .Any(image => RectanglesOverlap(
                            region.X, region.Y, region.Width, region.Height,
                            image.X, image.Y, image.Width, image.Height)))
                    .Where(region => target != ConversionTarget.Word || !allVisibleWords.Any(word =>
                        RectanglesOverlap(
                            region.X, region.Y, region.Width, region.Height,
                            word.X, word.Y, word.Width, word.Height)))
                    .Where(region => edits is null || !edits.Any(edit =>
                        RectanglesOverlap(
                            region.X, region.Y, region.Width, region.Height,
                            edit.X, edit.Y, edit.Width, edit.Height)))
                    .ToArray();
                // These table areas are protected from background cleaning on non-PowerPoint pages
                // that reflow text. The OCR padding of 0.025 per side grows the width by 0.05,
                // capped at the page edge.
                var graphicTables = target != ConversionTarget.PowerPoint && !preserveAbsoluteTextPositions
                    ? tables
                        .Select(table => usedOcr
                            ? new ConversionRegion(
                                Math.Max(0, table.X - 0.025),
                                Math.Max(0, table.Y - 0.025),
                                Math.Min(1 - Math.Max(0, table.X - 0.025), table.Width + 0.05),
                                Math.Min(1 - Math.Max(0, table.Y - 0.025), table.Height + 0.05),
                                false)
                            : new ConversionRegion(table.X, table.Y, table.Width, table.Height, false))
                        .ToArray()
                    : [];
                // On OCR pages, the graphic header row of each table is also protected, with a
                // wider horizontal margin (0.04) than vertical (0.02).
                var graphicHeaderRows = usedOcr
                    ? detectedTables
                        .Select(table => GetLargeGraphicRow(table, page.Height))
                        .OfType<ConversionRegion>()
                        .Select(region => new ConversionRegion(
                            Math.Max(0, region.X - 0.04),
                            Math.Max(0, region.Y - 0.02),
                            Math.Min(1 - Math.Max(0, region.X - 0.04), region.Width + 0.08),
                            Math.Min(1 - Math.Max(0, region.Y - 0.02), region.Height + 0.04),
                            false))
                        .ToArray()
                    : [];
                var preservedGraphicRegions = graphicTables
                    .Concat(graphicHeaderRows)
                    .ToArray();
                // Everything that will be emitted as text is erased from the background. On OCR
                // pages that means both raw passes and the merged words; otherwise it means every
                // PDF word, including words inside tables.
                var erasedText = usedOcr ? ocrWords.Concat(allVisibleWords) : pdfWords;
                // Edit boxes are wrapped as ConversionText so their original wording is erased
                // too; the fixed colour and flag are only placeholders for that erasure.
                var editRegions = (edits ?? Array.Empty<PdfTextEdit>())
                    .Select(edit => new ConversionText(
                        edit.ReplacementText,
                        edit.X,
                        edit.Y,
                        edit.Width,
                        edit.Height,
                        edit.FontFamily,
                        edit.FontSize,
                        edit.Bold,
                        edit.Italic,
                        "000000",
                        false));
                var regionsToErase = erasedText.Concat(editRegions);
                // Text-carrier images up to 35% of the page are erased like other pictures, while
                // larger ones stay in the background bitmap.
                var imagesToErase = sourceImages.Concat(
                    textCarrierImages.Where(static image =>
                        image.Width * image.Height <= 0.35));

                // Tables are passed only for PowerPoint, and nearby text boxes are merged before
                // erasing for every other target.
                var backgroundResult = RemoveTextFromBackground(
                    backgroundRender,
                    visibleWords,
                    regionsToErase,
                    imagesToErase,
                    graphicRegions,
                    preservedGraphicRegions,
                    target == ConversionTarget.PowerPoint ? tables : [],
                    textErasePadding: 24,
                    combineNearbyTextRegions: target != ConversionTarget.PowerPoint);

                // Text is ordered by Y and then X so writers receive it in row order. PowerPoint
                // gets all words, including those already mapped into tables.
                conversionPages.Add(new ConversionPage(
                    page.Width,
                    page.Height,
                    target is ConversionTarget.Word or ConversionTarget.PowerPoint
                        ? backgroundResult.BackgroundPng
                        : [],
                    target == ConversionTarget.PowerPoint
                        ? backgroundResult.CompositeBackgroundPng
                        : [],
                    (target == ConversionTarget.PowerPoint ? allVisibleWords.AsEnumerable() : visibleWords)
                        .OrderBy(static word => word.Y)
                        .ThenBy(static word => word.X)
                        .ToArray(),
                    target is ConversionTarget.Word or ConversionTarget.PowerPoint
                        ? sourceImages
                            .Concat(backgroundResult.Graphics)
                            .ToArray()
                        : [],
                    target == ConversionTarget.Word ? tables : []));
                Trace(
                    $"Completed page {pageIndex + 1} of {document.NumberOfPages}: " +
                    $"{visibleWords.Count} text item(s), {tables.Count} table(s), " +
                    $"{sourceImages.Count + backgroundResult.Graphics.Count} image/graphic item(s).");
            }

            Trace("Writing converted Office document.");
            // The callback runs inside the try block, so the snapshot is still on disk while the
            // document is written.
            action(conversionPages);
            Trace("Office document write completed.");
        }
        finally
        {
            // The snapshot is deleted on both success and failure; the existence check covers the
            // case where SavePages threw before creating the file.
            if (File.Exists(snapshotPath))
                File.Delete(snapshotPath);
        }
    }
}
