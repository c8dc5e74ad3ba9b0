/*
 * Builds Word (Open XML) content that puts each text line of a converted page in its own
 * absolutely positioned VML text box, so the Word page follows the source layout.
 * CreateWordTextBox first evens out font sizes through NormalizeWordLineFonts. It then turns the
 * line's fractional coordinates into points using the page size and appends one run per word from
 * CreateWordRun, with tab, space or empty runs between words chosen by gap size. CreateWordSection
 * sets the page size and zero margins, so the page-relative offsets in the text box style are
 * measured from the page edge.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    private static Run CreateWordTextBox(ConversionLine line, ConversionPage page, int shapeId)
    {
        // Normalization runs first because font sizes feed the line height and the gap thresholds
        // below, and because it returns the words sorted by X, which the gap arithmetic relies on.
        line = NormalizeWordLineFonts(line, page.Width);
        var left = line.Words.Min(word => word.X) * page.Width;
        var top = line.Y * page.Height;
        var right = line.Words.Max(word => word.X + word.Width) * page.Width;
        var maxFontSize = line.Words.Max(word => word.FontSize);
        // Takes the larger of 1.35 times the measured line height and 1.48 times the largest font;
        // for a 792pt page, a height of 0.01 and a 12pt font give max(10.69, 17.76) = 17.76pt.
        var visualLineHeight = Math.Max(line.Height * page.Height * 1.35, maxFontSize * 1.48);
        // Pads the span by 8% plus 6pt and keeps the box between 1pt wide and the right page edge;
        // left 100 and right 300 on a 612pt page give min(512, 222) = 222pt.
        var width = Math.Max(1, Math.Min(page.Width - left, ((right - left) * 1.08) + 6));
        var paragraphProperties = new ParagraphProperties();
        var tabs = new Tabs();

        for (var index = 1; index < line.Words.Count; index++)
        {
            var previous = line.Words[index - 1];
            var current = line.Words[index];
            // Only gaps wider than max(8pt, 1.2 × font size) get a stop, the same test used when
            // emitting TabChar runs below, so each tab has its own stop; positions are relative to
            // the box's left edge.
            var gap = (current.X - previous.X - previous.Width) * page.Width;
            if (gap <= Math.Max(8, current.FontSize * 1.2))
            {
                continue;
            }

            tabs.Append(new TabStop
            {
                Val = TabStopValues.Left,
                Position = PointsToTwips(current.X * page.Width - left)
            });
        }

        if (tabs.ChildElements.Count > 0)
        {
            paragraphProperties.Append(tabs);
        }

        // Exact spacing at the visual height with no space before or after keeps the text inside
        // the fixed-height box.
        paragraphProperties.Append(new SpacingBetweenLines
        {
            Before = "0",
            After = "0",
            Line = PointsToTwips(visualLineHeight).ToString(),
            LineRule = LineSpacingRuleValues.Exact
        });

        var paragraph = new Paragraph(paragraphProperties);

        for (var index = 0; index < line.Words.Count; index++)
        {
            var word = line.Words[index];
            if (index > 0)
            {
                var previousWord = line.Words[index - 1];
                var gapPoints = (word.X - previousWord.X - previousWord.Width) * page.Width;
                // A gap of font size 10 becomes a tab above 12pt, a preserved space above 1.1pt,
                // and otherwise an empty run so the words touch.
                paragraph.Append(gapPoints > Math.Max(8, word.FontSize * 1.2)
                    ? new Run(new TabChar())
                    : gapPoints > Math.Max(0.7, word.FontSize * 0.11)
                        ? new Run(new Text(" ") { Space = SpaceProcessingModeValues.Preserve })
                        : new Run());
            }

            paragraph.Append(CreateWordRun(word));
        }

        // Invariant culture keeps '.' as the decimal separator; the negative z-index puts shapes
        // with higher ids further back.
        var style = string.Create(
            CultureInfo.InvariantCulture,
            $"position:absolute;margin-left:{left:F2}pt;margin-top:{top:F2}pt;width:{width:F2}pt;height:{visualLineHeight:F2}pt;z-index:-{shapeId};visibility:visible;mso-wrap-style:none;mso-position-horizontal:absolute;mso-position-horizontal-relative:page;mso-position-vertical:absolute;mso-position-vertical-relative:page;v-text-anchor:top");
        var textBox = new TextBox(new TextBoxContent(paragraph))
        {
            Inset = "0,0,0,0"
        };
        // The white fill is on only when some word requests a knockout background, hiding whatever
        // lies beneath the line.
        var shape = new Shape(textBox)
        {
            Id = $"ZalsaRia_Text_{shapeId}",
            Style = style,
            Filled = line.Words.Any(word => word.KnockoutBackground),
            FillColor = "white",
            Stroked = false
        };

        return new Run(new Picture(shape));
    }

    /// <summary>
    /// Splits the X-sorted words into segments wherever a gap exceeds max(36pt, twice the larger
    /// font). Within each segment, words sharing family, bold, italic and color are raised to the
    /// group's largest size if there are at least two, the largest is at least 18pt and the
    /// smallest is at least half of it. For example, 20pt and 14pt become 20pt, but 20pt and 9pt
    /// stay unchanged.
    /// </summary>
    private static ConversionLine NormalizeWordLineFonts(ConversionLine line, double pageWidth)
    {
        var words = line.Words.OrderBy(word => word.X).ToArray();
        var adjusted = words.ToArray();
        var start = 0;

        // The loop runs to index == Length so the last segment is also closed and processed.
        for (var index = 1; index <= words.Length; index++)
        {
            var sameSegment = index < words.Length;
            if (sameSegment)
            {
                var previous = words[index - 1];
                var current = words[index];
                var gap = (current.X - previous.X - previous.Width) * pageWidth;
                sameSegment = gap <= Math.Max(36, Math.Max(previous.FontSize, current.FontSize) * 2);
            }

            if (!sameSegment)
            {
                var segment = Enumerable.Range(start, index - start).ToArray();
                foreach (var fontGroup in segment.GroupBy(item => (words[item].FontFamily, words[item].Bold, words[item].Italic, words[item].ColorHex)))
                {
                    var indexes = fontGroup.ToArray();
                    if (indexes.Length < 2)
                    {
                        continue;
                    }

                    var largest = indexes.Max(item => words[item].FontSize);
                    var smallest = indexes.Min(item => words[item].FontSize);
                    if (largest < 18 || smallest < largest * 0.5)
                    {
                        continue;
                    }

                    foreach (var item in indexes)
                    {
                        // Edits go into the copy; words keeps the original sizes, so grouping and
                        // gap checks are unaffected by earlier changes.
                        adjusted[item] = adjusted[item] with { FontSize = largest };
                    }
                }

                start = index;
            }
        }

        return line with { Words = adjusted };
    }

    private static Run CreateWordRun(ConversionText text, bool knockoutBackground = false)
    {
        var runProperties = new RunProperties(
            new RunFonts { Ascii = text.FontFamily, HighAnsi = text.FontFamily });
        if (text.Bold)
        {
            runProperties.Append(new Bold());
        }

        if (text.Italic)
        {
            runProperties.Append(new Italic());
        }

        runProperties.Append(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = text.ColorHex });
        // Word measures size in half-points, with a floor of 2 (1pt); 10.3pt becomes 21.
        runProperties.Append(new FontSize { Val = Math.Max(2, (int)Math.Round(text.FontSize * 2)).ToString() });
        // A lone hyphen or dash is raised by 2 half-points.
        if (text.Text.Trim() is "-" or "–" or "—")
        {
            runProperties.Append(new Position { Val = "2" });
        }

        if (knockoutBackground)
        {
            runProperties.Append(new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = "FFFFFF"
            });
        }

        return new Run(
            runProperties,
            new Text(text.Text) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>
    /// Converts the page size to twips and zeroes every margin, header, footer and gutter.
    /// </summary>
    private static SectionProperties CreateWordSection(ConversionPage page) =>
        new(
            new PageSize
            {
                Width = (uint)PointsToTwips(page.Width),
                Height = (uint)PointsToTwips(page.Height)
            },
            new PageMargin
            {
                Top = 0,
                Right = 0,
                Bottom = 0,
                Left = 0,
                Header = 0,
                Footer = 0,
                Gutter = 0
            });
}
