/*
 * Builds a Word document from converted pages, one section per page, where each page is a stack of
 * absolutely positioned VML shapes: a full-page PNG background, the page's images, then text boxes
 * for its lines and tables. CreateWordDocument stores each PNG as an image part and hands its
 * relationship id to the picture helpers, while the overlay helpers turn page-relative fractions
 * into points. Shapes are layered by negative z-index, so a smaller depth sits further in front:
 * backgrounds from 1,000,000,000, images from 500,000,000, and table boxes at their shape ids.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Wordprocessing;
using ZalsaRia.Core;
namespace ZalsaRia.Conversion;
public sealed partial class PdfConversionService
{
    private static void CreateWordDocument(
        IReadOnlyList<ConversionPage> pages,
        string path)
    {
        // The using disposes the package when the method returns, so the Save at the end must run
        // first for the document part to be written.
        using var document = WordprocessingDocument.Create(
            path,
            WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        var body = new Body();
        main.Document = new Document(body);

        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            var backgroundPart = main.AddImagePart(ImagePartType.Png);
            using (var background = new MemoryStream(page.BackgroundPng))
                backgroundPart.FeedData(background);

            var widthEmu = PointsToEmu(page.Width);
            var heightEmu = PointsToEmu(page.Height);
            // The anchor paragraph has exact one-twentieth-point line spacing and no space before
            // or after, so it takes almost no height and the shapes anchored in it do not push the
            // page content down.
            var pageParagraphs = new List<Paragraph>
            {
                new(
                    new ParagraphProperties(
                        new SpacingBetweenLines
                        {
                            Before = "0",
                            After = "0",
                            Line = "1",
                            LineRule = LineSpacingRuleValues.Exact
                        }),
                    new Run(CreateWordBackground(
                        main.GetIdOfPart(backgroundPart),
                        (uint)(i + 1),
                        widthEmu,
                        heightEmu)))
            };

            foreach (var image in page.Images)
            {
                var imagePart = main.AddImagePart(ImagePartType.Png);
                using (var imageStream = new MemoryStream(image.PngBytes))
                    imagePart.FeedData(imageStream);
                // The image id counts the anchor paragraph's children, so ids rise per image. For
                // example, on the second page (i = 1), the first image sees properties plus
                // background (2 children) and gets 11002, and the next gets 11003.
                pageParagraphs[0].Append(new Run(CreateWordImage(
                    main.GetIdOfPart(imagePart),
                    (uint)(10000 + i * 1000 + pageParagraphs[0].ChildElements.Count),
                    image,
                    page)));
            }

            // Overlay ids start at (i + 1) * 100000. For example, the third page's lines start at
            // 300000 and its tables at 350000.
            pageParagraphs.AddRange(CreateWordTextOverlay(
                page,
                (i + 1) * 100000));

            var section = CreateWordSection(page);
            // A section property inside a paragraph's properties ends that section at that
            // paragraph. The final page's section instead goes last in the body, as
            // WordprocessingML expects. The overlay paragraph always carries properties, so the
            // null-forgiving access holds.
            if (i < pages.Count - 1)
                pageParagraphs[^1].ParagraphProperties!.Append(section);

            foreach (var paragraph in pageParagraphs)
                body.Append(paragraph);

            if (i == pages.Count - 1)
                body.Append(section);
        }

        document.MainDocumentPart!.Document!.Save();
    }

    private static IReadOnlyList<Paragraph> CreateWordTextOverlay(
        ConversionPage page,
        int firstShapeId)
    {
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Before = "0",
                    After = "0",
                    Line = "1",
                    LineRule = LineSpacingRuleValues.Exact
                }));

        // Each line's shape id is the first id plus its zero-based position in the line list.
        foreach (var (line, lineNumber) in CreateConversionLines(page.Text)
                     .Select((line, lineNumber) => (line, lineNumber)))
        {
            paragraph.Append(CreateWordTextBox(
                line,
                page,
                firstShapeId + lineNumber));
        }

        for (var tableNumber = 0; tableNumber < page.Tables.Count; tableNumber++)
        {
            paragraph.Append(CreateWordTableBox(
                page.Tables[tableNumber],
                page,
                firstShapeId + 50000 + tableNumber));
        }
        // All text and table boxes are anchored in this one paragraph.
        return [paragraph];
    }

    private static Run CreateWordTableBox(
        ConversionTable table,
        ConversionPage page,
        int shapeId)
    {
        var wordTable = CreateWordTable(table, page);
        // Table geometry is stored as fractions of the page. For example, X = 0.1 on a 612pt-wide
        // page gives 61.2pt.
        var left = table.X * page.Width;
        var top = table.Y * page.Height;
        var width = table.Width * page.Width;
        // Extra height in points: 12 with exact row heights, otherwise 4 per row capped at 48 when
        // the table has borders (5 rows give 20), else 3.
        var verticalPadding = table.UseExactRowHeights
            ? 12
            : (table.HasBorders ? Math.Min(48, table.RowHeights.Count * 4) : 3);
        // The box is clipped at the page bottom. For example, with top 700 on a 792pt page and a
        // 0.2 table height plus 3 padding, the result is min(92, 161.4) = 92.
        var height = Math.Min(
            page.Height - top,
            table.Height * page.Height + verticalPadding);
        // Invariant culture keeps the decimal point a dot in the style string whatever the
        // machine's culture.
        var boxStyle = string.Create(
            CultureInfo.InvariantCulture,
            $"position:absolute;margin-left:{left:F2}pt;margin-top:{top:F2}pt;" +
            $"width:{width:F2}pt;height:{height:F2}pt;z-index:-{shapeId};" +
            $"visibility:visible;mso-wrap-style:none;" +
            $"mso-position-horizontal:absolute;" +
            $"mso-position-horizontal-relative:page;" +
            $"mso-position-vertical:absolute;" +
            $"mso-position-vertical-relative:page;" +
            $"v-text-anchor:top");
        // A zero inset puts the table flush with the box edges, and with no fill or stroke only
        // the table itself shows.
        var shape = new DocumentFormat.OpenXml.Vml.Shape(
            new TextBox(
                new TextBoxContent(wordTable))
            {
                Inset = "0,0,0,0"
            })
        {
            Id = $"ZalsaRia_Table_{shapeId}",
            Style = boxStyle,
            Filled = false,
            Stroked = false
        };
        return new Run(new Picture(shape));
    }

    /// <summary>
    /// The page background, the size of the page at its top left, behind the images and the text.
    /// </summary>
    private static Picture CreateWordBackground(string relationshipId, uint id, long widthEmu, long heightEmu) =>
        CreateWordPicture(relationshipId, $"ZalsaRia_Background_{id}", 0, 0, widthEmu / 12700d, heightEmu / 12700d, 1_000_000_000 + id);

    /// <summary>
    /// An image of the page at its place on the page, above the background and behind the text.
    /// </summary>
    private static Picture CreateWordImage(string relationshipId, uint id, ConversionImage image, ConversionPage page) =>
        CreateWordPicture(relationshipId, $"ZalsaRia_Image_{id}", image.X * page.Width, image.Y * page.Height,
            image.Width * page.Width, image.Height * page.Height, 500_000_000 + id);

    /// <summary>
    /// A picture placed on the page in points, drawn as the text boxes are so that their
    /// z-indexes order them: the larger the depth, the further back, and the text boxes, at depths
    /// below 500,000,000, lie in front.
    /// </summary>
    private static Picture CreateWordPicture(string relationshipId, string id, double left, double top, double width, double height, long depth) =>
        new(new Shape(new ImageData { RelationshipId = relationshipId })
        {
            // Positions arrive in points; the background's EMU sizes are divided by 12,700 EMU per
            // point before reaching here.
            Id = id,
            Style = string.Create(
                CultureInfo.InvariantCulture,
                $"position:absolute;margin-left:{left:F2}pt;margin-top:{top:F2}pt;width:{width:F2}pt;height:{height:F2}pt;z-index:-{depth};mso-position-horizontal:absolute;mso-position-horizontal-relative:page;mso-position-vertical:absolute;mso-position-vertical-relative:page"),
            Stroked = false
        });
}
