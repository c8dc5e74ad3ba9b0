/*
 * Builds PresentationML parts that place extracted PDF content on a slide: picture elements for
 * images, borderless text boxes for words, and the empty shape tree a slide starts from. Image and
 * word positions are fractions of the page, and each is mapped onto a page rectangle given in
 * slide units by pageX, pageY, pageWidth and pageHeight. Text handling works in stages: a line's
 * font sizes can be evened out, the line split into clusters at wide horizontal gaps, and each
 * cluster turned into its own text shape. Shape ids come from the caller, and the base tree uses
 * id 1 for its group.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    private static DocumentFormat.OpenXml.Presentation.Picture CreatePowerPointImage(
        string relationshipId,
        ConversionImage image,
        ConversionPage page,
        uint shapeId,
        long pageX,
        long pageY,
        long pageWidth,
        long pageHeight)
    {
        // Fractions scale to slide units and are offset by the page origin, for example image.X
        // 0.25 on a 9,144,000-unit page width gives pageX + 2,286,000.
        var x = pageX + (long)(image.X * pageWidth);
        var y = pageY + (long)(image.Y * pageHeight);
        // Clamping to 1 keeps the extents positive even when the image has zero width or height.
        var width = Math.Max(1L, (long)(image.Width * pageWidth));
        var height = Math.Max(1L, (long)(image.Height * pageHeight));
        // Small foreground images count as icons: each side at most 15% of the page and area at
        // most 2%, so a 0.15 by 0.15 image (area 0.0225) does not qualify. The result only changes
        // the shape's name and description.
        var looksLikeIcon = image.IsForegroundObject && image.Width <= 0.15 && image.Height <= 0.15 && image.Width * image.Height <= 0.02;

        // The picture shows the image embedded under relationshipId, stretched over the rectangle,
        // with its aspect ratio locked.
        return new DocumentFormat.OpenXml.Presentation.Picture(
            new DocumentFormat.OpenXml.Presentation.NonVisualPictureProperties(
                new DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties
                {
                    Id = shapeId,
                    Name = looksLikeIcon ? $"Editable PDF icon {shapeId}" : $"Editable PDF graphic {shapeId}",
                    Description = looksLikeIcon
                        ? "PDF icon extracted as an independently selectable object."
                        : "PDF image or graphic extracted as an independently selectable object."
                },
                new DocumentFormat.OpenXml.Presentation.NonVisualPictureDrawingProperties(new DocumentFormat.OpenXml.Drawing.PictureLocks { NoChangeAspect = true }),
                new DocumentFormat.OpenXml.Presentation.ApplicationNonVisualDrawingProperties()),
            new DocumentFormat.OpenXml.Presentation.BlipFill(
                new DocumentFormat.OpenXml.Drawing.Blip { Embed = relationshipId },
                new DocumentFormat.OpenXml.Drawing.Stretch(new DocumentFormat.OpenXml.Drawing.FillRectangle())),
            new DocumentFormat.OpenXml.Presentation.ShapeProperties(
                new DocumentFormat.OpenXml.Drawing.Transform2D(
                    new DocumentFormat.OpenXml.Drawing.Offset { X = x, Y = y },
                    new DocumentFormat.OpenXml.Drawing.Extents { Cx = width, Cy = height }),
                new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                {
                    Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
                }));
    }

    private static ConversionLine NormalizePowerPointLineFonts(ConversionLine line)
    {
        // The largest size in the line is computed first, so the line is expected to hold at least
        // one word.
        var lineFontSize = line.Words.Max(word => word.FontSize);
        // A line in the top 30% of the page with two or more words and a largest size of at least
        // 18 is treated as a heading, and every word takes that size, so 20, 24 and 22 all become
        // 24.
        if (line.Y < 0.30 && line.Words.Count >= 2 && lineFontSize >= 18)
        {
            return line with
            {
                Words = line.Words
                    .Select(word => word with { FontSize = lineFontSize })
                    .ToArray()
            };
        }

        // Normalize only words that occupy a similar typographic height, so
        // smaller glyphs such as superscripts or citations are not enlarged.
        var unifiedWords = line.Words
            .Select(word =>
            {
                // Peers are words whose height is within 0.82 to 1.22 of this word's height, for
                // example heights 10 and 12 (ratio 1.2) match but 10 and 13 do not. Each word
                // takes the largest size among its peers.
                var peers = line.Words
                    .Where(peer => {
                        var ratio = peer.Height / Math.Max(0.0001, word.Height);
                        return ratio >= 0.82 && ratio <= 1.22;
                    })
                    .ToArray();
                // A zero-height word gives itself a ratio of 0 and so may have no peers, in which
                // case it keeps its own size.
                var peerFontSize = peers.Length == 0 ? word.FontSize : peers.Max(peer => peer.FontSize);
                return word with { FontSize = peerFontSize };
            })
            .ToArray();
        return line with { Words = unifiedWords };
    }

    /// <summary>
    /// Words are sorted left to right, and a new cluster starts when the gap before a word, in
    /// points, exceeds the larger of 7 and 1.35 times the bigger of the two font sizes. Here
    /// pageWidth is the page width in points, not slide units.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<ConversionText>> CreatePowerPointTextClusters(ConversionLine line, double pageWidth)
    {
        var clusters = new List<IReadOnlyList<ConversionText>>();
        var current = new List<ConversionText>();
        foreach (var word in line.Words.OrderBy(word => word.X))
        {
            if (current.Count > 0)
            {
                var previous = current[^1];
                var gapPoints = (word.X - previous.X - previous.Width) * pageWidth;
                // With 12-point words the threshold is 16.2 points, so a gap of 0.02 of a
                // 612-point page (12.24 points) keeps both words together. Overlapping words give
                // a negative gap and never split, and a line with no words returns no clusters.
                var splitThreshold = Math.Max(7.0, Math.Max(previous.FontSize, word.FontSize) * 1.35);
                if (gapPoints > splitThreshold)
                {
                    clusters.Add(current.ToArray());
                    current = new List<ConversionText>();
                }
            }

            current.Add(word);
        }

        if (current.Count > 0)
        {
            clusters.Add(current.ToArray());
        }

        return clusters;
    }

    private static DocumentFormat.OpenXml.Presentation.Shape CreatePowerPointTextClusterShape(
        IReadOnlyList<ConversionText> cluster,
        ConversionPage page,
        uint shapeId,
        long pageX,
        long pageY,
        long pageWidth,
        long pageHeight)
    {
        var words = cluster.OrderBy(word => word.X).ToArray();
        // The bounds are in page fractions, and Min and Max require a cluster with at least one
        // word.
        var left = words.Min(word => word.X);
        var right = words.Max(word => word.X + word.Width);
        var top = words.Min(word => word.Y);
        var bottom = words.Max(word => word.Y + word.Height);
        var maximumWordFontSize = words.Max(word => word.FontSize);
        // Box height in points is the larger of 1.55 times the cluster's vertical extent and 1.65
        // times its largest font. A 12-point cluster 11.88 points tall gives max(18.4, 19.8) =
        // 19.8.
        var clusterHeight = Math.Max((bottom - top) * page.Height * 1.55, maximumWordFontSize * 1.65);
        var shapeX = pageX + (long)(left * pageWidth);
        var shapeY = pageY + (long)(top * pageHeight);
        // Width is the text extent plus 8 points, capped so the box does not pass the page's right
        // edge.
        var availableWidth = Math.Min(page.Width * (1 - left), (right - left) * page.Width + 8);
        // Point sizes are turned back into page fractions and then scaled into slide units.
        var shapeWidth = Math.Max(1L, (long)((availableWidth / page.Width) * pageWidth));
        var shapeHeight = Math.Max(1L, (long)((clusterHeight / page.Height) * pageHeight));

        var paragraph = new DocumentFormat.OpenXml.Drawing.Paragraph(
            new DocumentFormat.OpenXml.Drawing.ParagraphProperties
            {
                Alignment = DocumentFormat.OpenXml.Drawing.TextAlignmentTypeValues.Left,
                LeftMargin = 0,
                Indent = 0
            });
        ConversionText? previousWord = null;
        foreach (var word in words)
        {
            // A space is inserted only when the gap exceeds the larger of 0.35 points and 4% of
            // the font size, which is 0.48 points at 12 points, so tightly kerned fragments join
            // without a space.
            var wordLeadingSpace = previousWord is null
                ? string.Empty
                : ((word.X - previousWord.X - previousWord.Width) * page.Width > Math.Max(0.35, word.FontSize * 0.04)
                    ? " "
                    : string.Empty);
            var properties = new DocumentFormat.OpenXml.Drawing.RunProperties
            {
                Language = "en-US",
                FontSize = Math.Max(100, (int)Math.Round(word.FontSize * 100)),
                Bold = word.Bold,
                Italic = word.Italic
            };
            properties.Append(new DocumentFormat.OpenXml.Drawing.SolidFill(
                new DocumentFormat.OpenXml.Drawing.RgbColorModelHex { Val = word.ColorHex }));
            properties.Append(new DocumentFormat.OpenXml.Drawing.LatinFont { Typeface = word.FontFamily });
            var text = new DocumentFormat.OpenXml.Drawing.Text(wordLeadingSpace + word.Text);
            if (wordLeadingSpace.Length > 0)
            {
                // xml:space="preserve" keeps the leading space from being dropped as insignificant
                // whitespace.
                text.SetAttribute(new DocumentFormat.OpenXml.OpenXmlAttribute(
                    "xml",
                    "space",
                    "http://www.w3.org/XML/1998/namespace",
                    "preserve"));
            }

            paragraph.Append(new DocumentFormat.OpenXml.Drawing.Run(properties, text));
            previousWord = word;
        }

        paragraph.Append(new DocumentFormat.OpenXml.Drawing.EndParagraphRunProperties { Language = "en-US" });

        // Zero insets, no wrapping and no autofit keep the text on one line at the box's top-left
        // corner, lined up with the PDF position.
        var bodyProperties = new DocumentFormat.OpenXml.Drawing.BodyProperties
        {
            LeftInset = 0,
            TopInset = 0,
            RightInset = 0,
            BottomInset = 0,
            Wrap = DocumentFormat.OpenXml.Drawing.TextWrappingValues.None,
            Anchor = DocumentFormat.OpenXml.Drawing.TextAnchoringTypeValues.Top
        };
        bodyProperties.Append(new DocumentFormat.OpenXml.Drawing.NoAutoFit());

        return new DocumentFormat.OpenXml.Presentation.Shape(
            new DocumentFormat.OpenXml.Presentation.NonVisualShapeProperties(
                new DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties
                {
                    Id = shapeId,
                    Name = $"Editable text {shapeId}"
                },
                new DocumentFormat.OpenXml.Presentation.NonVisualShapeDrawingProperties(new DocumentFormat.OpenXml.Drawing.ShapeLocks { NoGrouping = true }),
                new DocumentFormat.OpenXml.Presentation.ApplicationNonVisualDrawingProperties()),
            new DocumentFormat.OpenXml.Presentation.ShapeProperties(
                new DocumentFormat.OpenXml.Drawing.Transform2D(
                    new DocumentFormat.OpenXml.Drawing.Offset { X = shapeX, Y = shapeY },
                    new DocumentFormat.OpenXml.Drawing.Extents { Cx = shapeWidth, Cy = shapeHeight }),
                new DocumentFormat.OpenXml.Drawing.PresetGeometry(new DocumentFormat.OpenXml.Drawing.AdjustValueList())
                {
                    Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle
                },
                new DocumentFormat.OpenXml.Drawing.NoFill(),
                new DocumentFormat.OpenXml.Drawing.Outline(new DocumentFormat.OpenXml.Drawing.NoFill())),
            new DocumentFormat.OpenXml.Presentation.TextBody(
                bodyProperties,
                new DocumentFormat.OpenXml.Drawing.ListStyle(),
                paragraph));
    }

    /// <summary>
    /// Returns a tree holding only the group's own properties (id 1, empty name, empty transform),
    /// with no picture or text shapes.
    /// </summary>
    private static DocumentFormat.OpenXml.Presentation.ShapeTree CreateBaseShapeTree()
    {
        return new DocumentFormat.OpenXml.Presentation.ShapeTree(
            new DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeProperties(
                new DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties { Id = 1U, Name = string.Empty },
                new DocumentFormat.OpenXml.Presentation.NonVisualGroupShapeDrawingProperties(),
                new DocumentFormat.OpenXml.Presentation.ApplicationNonVisualDrawingProperties()),
            new DocumentFormat.OpenXml.Presentation.GroupShapeProperties(new DocumentFormat.OpenXml.Drawing.TransformGroup()));
    }
}
