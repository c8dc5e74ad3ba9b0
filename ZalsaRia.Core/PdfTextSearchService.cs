/*
 * Finds PDF text with PdfPig in three ways: the word under a point, the words inside a rectangle,
 * and case-insensitive matches across a list of pages. Every position is normalized to 0..1 of the
 * page with a top-left origin; CreateTextHit builds every word hit and flips PDF's bottom-up y
 * axis. SelectText checks the page reference's existing text edits first. It then treats a tiny
 * rectangle as a click and hands it to HitTest; otherwise it merges all overlapping words into one
 * hit with the most common font and color. Search opens each source path once per call, and all
 * opened documents are disposed in a finally block even when a page fails.
 */
using System.Text.RegularExpressions;
using ZalsaRia.Core.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace ZalsaRia.Core;

public sealed class PdfTextSearchService
{
    /// <summary>
    /// Returns the first word whose box, widened by 0.004 on every side, contains the point.
    /// Failing that, it returns the word whose centre lies nearest within 0.025, or null. Each call
    /// opens and disposes the document itself.
    /// </summary>
    public PdfTextHit? HitTest(
        PageReference reference,
        double normalizedX,
        double normalizedY)
    {
        using var document = OpenDocument(reference);
        // PdfPig page numbers start at 1, while SourcePageIndex starts at 0.
        var page = document.GetPage(reference.SourcePageIndex + 1);
        var hits = page.GetWords()
            .Where(word => !string.IsNullOrWhiteSpace(word.Text))
            .Select(word => CreateTextHit(word, page.Width, page.Height))
            .ToArray();

        // The 0.004 margin lets a click just past a word's edge still count. When widened boxes
        // overlap, the earliest word in page order wins.
        var direct = hits.FirstOrDefault(hit =>
            normalizedX >= hit.X - 0.004
            && normalizedX <= hit.X + hit.Width + 0.004
            && normalizedY >= hit.Y - 0.004
            && normalizedY <= hit.Y + hit.Height + 0.004);
        if (direct is not null)
        {
            return direct;
        }

        // Distance is measured in normalized units, so on a non-square page 0.025 spans different
        // physical lengths across and down. Example: point (0.5, 0.5) and centre (0.51, 0.52) give
        // sqrt(0.0001 + 0.0004) ≈ 0.0224, which is accepted.
        return hits
            .Select(hit => new
            {
                Hit = hit,
                Distance = Math.Sqrt(
                    Math.Pow(normalizedX - (hit.X + hit.Width / 2), 2)
                    + Math.Pow(normalizedY - (hit.Y + hit.Height / 2), 2))
            })
            .Where(candidate => candidate.Distance <= 0.025)
            .OrderBy(candidate => candidate.Distance)
            .Select(candidate => candidate.Hit)
            .FirstOrDefault();
    }

    /// <summary>
    /// Takes a normalized rectangle. An existing edit takes precedence, then a point hit for a tiny
    /// rectangle, then the union of all overlapping words.
    /// </summary>
    public PdfTextHit? SelectText(
        PageReference reference,
        double x,
        double y,
        double width,
        double height)
    {
        // Edits are checked before the PDF text, so a region already replaced returns its edit
        // rather than the original words underneath.
        var existing = HitTestExistingEdit(reference, x, y, width, height);
        if (existing is not null)
        {
            return existing;
        }

        // When both sides are under 0.006, the rectangle counts as a click at its centre.
        // HitTestExistingEdit uses the same threshold for its point mode.
        if (width < 0.006 && height < 0.006)
        {
            return HitTest(reference, x + width / 2, y + height / 2);
        }

        using var original = OpenDocument(reference);
        var page = original.GetPage(reference.SourcePageIndex + 1);
        // The overlap test is strict, so words that only touch an edge of the rectangle are not
        // selected.
        var selected = page.GetWords()
            .Where(word => !string.IsNullOrWhiteSpace(word.Text))
            .Select(word => CreateTextHit(word, page.Width, page.Height))
            .Where(hit =>
                hit.X < x + width
                && hit.X + hit.Width > x
                && hit.Y < y + height
                && hit.Y + hit.Height > y)
            .ToArray();
        if (selected.Length == 0)
        {
            return null;
        }

        var left = selected.Min(hit => hit.X);
        var top = selected.Min(hit => hit.Y);
        var right = selected.Max(hit => hit.X + hit.Width);
        var bottom = selected.Max(hit => hit.Y + hit.Height);
        // Picks the font group that covers the most characters. Example: three bold 10pt words
        // totalling 12 characters lose to one regular 12pt word of 20 characters. On a tie, the
        // group seen first among the selected words wins, because the sort is stable.
        var format = selected
            .GroupBy(hit => new
            {
                hit.FontFamily,
                hit.FontSize,
                hit.Bold,
                hit.Italic
            })
            .OrderByDescending(group => group.Sum(hit => hit.Text.Length))
            .First()
            .Key;
        // Each word contributes its glyph-based erase box when that box has positive size,
        // otherwise its word box. Width and height fall back independently of each other.
        var eraseLeft = selected.Min(hit =>
            hit.EraseWidth > 0 ? hit.EraseX : hit.X);
        var eraseTop = selected.Min(hit =>
            hit.EraseHeight > 0 ? hit.EraseY : hit.Y);
        var eraseRight = selected.Max(hit =>
            hit.EraseWidth > 0 ? hit.EraseX + hit.EraseWidth : hit.X + hit.Width);
        var eraseBottom = selected.Max(hit =>
            hit.EraseHeight > 0 ? hit.EraseY + hit.EraseHeight : hit.Y + hit.Height);
        // The colour is chosen by the same character-weighted majority as the font.
        var color = selected
            .GroupBy(hit => new { hit.TextRed, hit.TextGreen, hit.TextBlue })
            .OrderByDescending(group => group.Sum(hit => hit.Text.Length))
            .First()
            .Key;

        // Words are joined with single spaces in page order. The null sits in the slot that
        // HitTestExistingEdit fills with an edit index, so it marks a fresh selection.
        return new PdfTextHit(
            string.Join(' ', selected.Select(hit => hit.Text)),
            left,
            top,
            right - left,
            bottom - top,
            page.Width,
            page.Height,
            format.FontFamily,
            format.FontSize,
            format.Bold,
            format.Italic,
            null,
            eraseRight - eraseLeft,
            eraseBottom - eraseTop,
            eraseLeft,
            eraseTop,
            color.TextRed,
            color.TextGreen,
            color.TextBlue);
    }

    /// <summary>
    /// Walks the edits from last to first, so the most recently added edit wins where edits
    /// overlap. Point mode uses inclusive containment; rectangle mode uses strict overlap.
    /// </summary>
    private static PdfTextHit? HitTestExistingEdit(
        PageReference reference,
        double x,
        double y,
        double width,
        double height)
    {
        var edits = reference.TextEdits;
        if (edits is null || edits.Count == 0)
        {
            return null;
        }

        var isPoint = width < 0.006 && height < 0.006;
        var pointX = x + width / 2;
        var pointY = y + height / 2;

        for (var index = edits.Count - 1; index >= 0; index--)
        {
            var edit = edits[index];
            var matches = isPoint
                ? pointX >= edit.X
                  && pointX <= edit.X + edit.Width
                  && pointY >= edit.Y
                  && pointY <= edit.Y + edit.Height
                : edit.X < x + width
                  && edit.X + edit.Width > x
                  && edit.Y < y + height
                  && edit.Y + edit.Height > y;

            if (!matches)
            {
                continue;
            }

            // A zero or negative erase size falls back to the edit's own box, so the caller always
            // receives a usable erase region.
            return new PdfTextHit(
                edit.ReplacementText,
                edit.X,
                edit.Y,
                edit.Width,
                edit.Height,
                edit.PageWidth,
                edit.PageHeight,
                edit.FontFamily,
                edit.FontSize,
                edit.Bold,
                edit.Italic,
                index,
                edit.EraseWidth > 0 ? edit.EraseWidth : edit.Width,
                edit.EraseHeight > 0 ? edit.EraseHeight : edit.Height,
                edit.EraseWidth > 0 ? edit.EraseX : edit.X,
                edit.EraseHeight > 0 ? edit.EraseY : edit.Y,
                edit.TextRed,
                edit.TextGreen,
                edit.TextBlue);
        }

        return null;
    }

    internal static PdfTextHit CreateTextHit(Word word, double pageWidth, double pageHeight)
    {
        var bounds = word.BoundingBox;
        // Falls back to the first letter's font, then to "Arial", so later string checks never see
        // null.
        var fontName = word.FontName
            ?? word.Letters.FirstOrDefault()?.FontName
            ?? "Arial";
        // Style is inferred only from substrings of the font name, and "Black" counts as bold.
        var bold = fontName.Contains("Bold", StringComparison.OrdinalIgnoreCase)
            || fontName.Contains("Black", StringComparison.OrdinalIgnoreCase);
        var italic = fontName.Contains("Italic", StringComparison.OrdinalIgnoreCase)
            || fontName.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
        // Takes the upper median of the positive letter sizes. [9, 10, 12] gives 10, and [10, 12]
        // gives 12. When no size is positive, 85% of the box height is used, with a floor of 4.
        var fontSizes = word.Letters
            .Select(letter => letter.PointSize)
            .Where(size => size > 0)
            .Order()
            .ToArray();
        var fontSize = fontSizes.Length == 0
            ? Math.Max(4, bounds.Height * 0.85)
            : fontSizes[fontSizes.Length / 2];
        // The erase area is the union of the loose glyph rectangles, padded by max(0.5, 4% of the
        // font size) and clipped to the page. At 12pt the padding is 0.5, since 0.48 is below the
        // floor; at 20pt it is 0.8.
        var glyphs = word.Letters.Select(letter => letter.GlyphRectangleLoose).ToArray();
        var glyphLeft = glyphs.Length == 0 ? bounds.Left : glyphs.Min(rectangle => rectangle.Left);
        var glyphRight = glyphs.Length == 0 ? bounds.Right : glyphs.Max(rectangle => rectangle.Right);
        var glyphBottom = glyphs.Length == 0 ? bounds.Bottom : glyphs.Min(rectangle => rectangle.Bottom);
        var glyphTop = glyphs.Length == 0 ? bounds.Top : glyphs.Max(rectangle => rectangle.Top);
        var padding = Math.Max(0.5, fontSize * 0.04);
        glyphLeft = Math.Max(0, glyphLeft - padding);
        glyphRight = Math.Min(pageWidth, glyphRight + padding);
        glyphBottom = Math.Max(0, glyphBottom - padding);
        glyphTop = Math.Min(pageHeight, glyphTop + padding);
        var textColor = GetDominantTextColor(word);

        // PDF y grows upward, so the normalized top is 1 − Top/pageHeight. A top of 700 on an
        // 800-high page gives 0.125. Font size is clamped to 4..144.
        return new PdfTextHit(
            word.Text,
            Math.Clamp(bounds.Left / pageWidth, 0, 1),
            Math.Clamp(1 - bounds.Top / pageHeight, 0, 1),
            Math.Clamp(bounds.Width / pageWidth, 0, 1),
            Math.Clamp(bounds.Height / pageHeight, 0, 1),
            pageWidth,
            pageHeight,
            NormalizeFontFamily(fontName),
            Math.Clamp(fontSize, 4, 144),
            bold,
            italic,
            null,
            Math.Clamp((glyphRight - glyphLeft) / pageWidth, 0, 1),
            Math.Clamp((glyphTop - glyphBottom) / pageHeight, 0, 1),
            Math.Clamp(glyphLeft / pageWidth, 0, 1),
            Math.Clamp(1 - glyphTop / pageHeight, 0, 1),
            textColor.TextRed,
            textColor.TextGreen,
            textColor.TextBlue);
    }

    /// <summary>
    /// Returns the most frequent letter colour, with ties going to the colour seen first. Letters
    /// whose colour cannot be converted are skipped, and black is returned when none convert.
    /// </summary>
    private static (byte TextRed, byte TextGreen, byte TextBlue) GetDominantTextColor(Word word)
    {
        var colors = new List<(byte TextRed, byte TextGreen, byte TextBlue)>();
        foreach (var letter in word.Letters)
        {
            try
            {
                // Each channel from 0..1 is scaled to 0..255 and rounded with Math.Round's default
                // to-even rule: 0.5 becomes 127.5, which rounds to 128.
                var parsed = letter.Color.ToRGBValues();
                colors.Add((
                    (byte)Math.Clamp(Math.Round(parsed.r * 255), 0, 255),
                    (byte)Math.Clamp(Math.Round(parsed.g * 255), 0, 255),
                    (byte)Math.Clamp(Math.Round(parsed.b * 255), 0, 255)));
            }
            catch (InvalidOperationException)
            {
                // Some PDFs expose text colors in color spaces PdfPig cannot convert.
            }
        }

        return colors.Count == 0
            ? ((byte)0, (byte)0, (byte)0)
            : colors.GroupBy(color => color).OrderByDescending(group => group.Count()).First().Key;
    }

    /// <summary>
    /// Turns a PDF font name into a family name for the editor. Known families are matched by
    /// substring; any other name has its trailing style words removed.
    /// </summary>
    internal static string NormalizeFontFamily(string fontName)
    {
        var normalized = fontName.Trim().TrimStart('/');
        var subsetSeparator = normalized.IndexOf('+');
        // The subset prefix before '+' is dropped only when something follows the '+'.
        // "ABCDEF+TimesNewRomanPSMT" therefore becomes "Times New Roman".
        if (subsetSeparator >= 0 && subsetSeparator < normalized.Length - 1)
        {
            normalized = normalized[(subsetSeparator + 1)..];
        }

        if (normalized.Contains("TimesNewRoman", StringComparison.OrdinalIgnoreCase))
        {
            return "Times New Roman";
        }

        if (normalized.Contains("Helvetica", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("Arial", StringComparison.OrdinalIgnoreCase))
        {
            return "Arial";
        }

        if (normalized.Contains("Courier", StringComparison.OrdinalIgnoreCase))
        {
            return "Courier New";
        }

        if (normalized.Contains("Calibri", StringComparison.OrdinalIgnoreCase))
        {
            return "Calibri";
        }

        if (normalized.Contains("Cambria", StringComparison.OrdinalIgnoreCase))
        {
            return "Cambria";
        }

        // Strips a trailing run of style words with an optional '-' or ',' before it.
        // "Georgia-BoldItalic" becomes "Georgia". A name left empty falls back to "Arial".
        normalized = Regex.Replace(
            normalized,
            @"[-,]?(Bold|Black|Italic|Oblique|Regular|Roman|PSMT)+$",
            string.Empty,
            RegexOptions.IgnoreCase);
        return string.IsNullOrWhiteSpace(normalized) ? "Arial" : normalized;
    }

    /// <summary>
    /// Adds one result per page that has at least one match. The first index is the position in the
    /// pages list, not the source page index, and the second is that position plus one.
    /// </summary>
    public IReadOnlyList<PdfSearchResult> Search(
        IReadOnlyList<PageReference> pages,
        string query)
    {
        query = query.Trim();
        if (query.Length == 0)
        {
            return [];
        }

        var results = new List<PdfSearchResult>();
        // The cache is keyed by path alone, ignoring case, so later pages from the same file reuse
        // the document opened first.
        var documents = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);

        try
        {
            for (var pageIndex = 0; pageIndex < pages.Count; pageIndex++)
            {
                var reference = pages[pageIndex];
                if (!documents.TryGetValue(reference.SourcePath, out var document))
                {
                    document = OpenDocument(reference);
                    documents.Add(reference.SourcePath, document);
                }

                var page = document.GetPage(reference.SourcePageIndex + 1);
                var words = page.GetWords().Where(word => !string.IsNullOrWhiteSpace(word.Text)).ToArray();
                // Inner whitespace in each word is collapsed and the words are joined by single
                // spaces. This lets a query such as "hello world" match across two words.
                // CreateHighlights must rebuild offsets the same way.
                var text = string.Join(
                    ' ',
                    words.Select(word => Regex.Replace(word.Text, @"\s+", " ").Trim()));
                // Only this first match feeds the snippet; the count and the highlights rescan the
                // whole text.
                var matchIndex = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);

                if (matchIndex >= 0)
                {
                    var count = CountMatches(text, query);
                    var highlights = CreateHighlights(words, text, query, page.Width, page.Height);
                    results.Add(new PdfSearchResult(
                        pageIndex,
                        pageIndex + 1,
                        CreateSnippet(text, matchIndex, query.Length),
                        count,
                        highlights));
                }
            }
        }
        finally
        {
            foreach (var document in documents.Values)
            {
                document.Dispose();
            }
        }

        return results;
    }

    /// <summary>
    /// A password is passed to PdfPig only when it is non-empty.
    /// </summary>
    private static PdfDocument OpenDocument(PageReference reference)
    {
        return string.IsNullOrEmpty(reference.SourcePassword)
            ? PdfDocument.Open(reference.SourcePath)
            : PdfDocument.Open(reference.SourcePath, new ParsingOptions
            {
                Password = reference.SourcePassword
            });
    }

    /// <summary>
    /// Counts non-overlapping matches ignoring case: "aa" in "aaaa" counts 2. The query is
    /// non-empty here because Search returns early on an empty query, so the loop always advances.
    /// </summary>
    private static int CountMatches(string text, string query)
    {
        var count = 0;
        var start = 0;
        while ((start = text.IndexOf(query, start, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            start += query.Length;
        }

        return count;
    }

    /// <summary>
    /// Keeps up to 48 characters before the match and 150 in total. With a 300-character text and a
    /// match at 100, the window runs from 52 for 150 characters. An ellipsis is added on each side
    /// that was cut off, judged before trimming.
    /// </summary>
    private static string CreateSnippet(string text, int matchIndex, int queryLength)
    {
        var before = 48;
        var after = 102;
        var start = Math.Max(0, matchIndex - before);
        var length = Math.Min(before + after, text.Length - start);
        // Widens the window when a long match would overrun it. A 200-character match at 100 gives
        // min(248, 296) = 248 characters from 52.
        if (matchIndex + queryLength > start + length)
        {
            length = Math.Min(text.Length - start, (matchIndex + queryLength - start) + before);
        }

        var snippet = text.Substring(start, length).Trim();
        return (start > 0 ? "…" : string.Empty) + snippet + (start + length < text.Length ? "…" : string.Empty);
    }

    private static IReadOnlyList<PdfHighlight> CreateHighlights(
        IReadOnlyList<Word> words,
        string searchableText,
        string query,
        double pageWidth,
        double pageHeight)
    {
        // Offsets must follow Search's joining exactly, meaning the normalized word length plus
        // one separator. Example: words "foo" and "bar" start at 0 and 4.
        var starts = new int[words.Count];
        var offset = 0;
        for (var index = 0; index < words.Count; index++)
        {
            starts[index] = offset;
            offset += Regex.Replace(words[index].Text, @"\s+", " ").Trim().Length + 1;
        }

        var highlights = new List<PdfHighlight>();
        var matchStart = 0;
        while ((matchStart = searchableText.IndexOf(query, matchStart, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var matchEnd = matchStart + query.Length;

            for (var index = 0; index < words.Count; index++)
            {
                var wordStart = starts[index];
                var wordEnd = wordStart + Regex.Replace(words[index].Text, @"\s+", " ").Trim().Length;
                // Any word overlapping the match range is highlighted, so "o b" spanning 2..5
                // lights up both "foo" and "bar". A word in two matches is added twice.
                if (wordEnd <= matchStart || wordStart >= matchEnd)
                {
                    continue;
                }

                var rectangle = words[index].BoundingBox;
                var normalizedX = Math.Clamp(rectangle.Left / pageWidth, 0, 1);
                var normalizedY = Math.Clamp(1 - rectangle.Top / pageHeight, 0, 1);
                // Width and height are clamped so the highlight never extends past the page edge.
                var normalizedWidth = Math.Clamp(rectangle.Width / pageWidth, 0, 1 - normalizedX);
                var normalizedHeight = Math.Clamp(rectangle.Height / pageHeight, 0, 1 - normalizedY);
                highlights.Add(new PdfHighlight(
                    normalizedX,
                    normalizedY,
                    normalizedWidth,
                    normalizedHeight));
            }

            // Advancing by the query length skips overlapping matches, just as CountMatches does.
            matchStart += query.Length;
        }

        return highlights;
    }
}
