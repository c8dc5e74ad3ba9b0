using System.Globalization;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Wordprocessing;
using ZalsaRia.Core;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
namespace ZalsaRia.Conversion;
public sealed partial class PdfConversionService
{
    private static void CreateWordDocument(
        IReadOnlyList<ConversionPage> pages,
        string path)
    {
        using var document = WordprocessingDocument.Create(
            path,
            WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        var body = new Body();
        main.Document = new Document(body);

        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            var backgroundRelationshipId = main.AddImagePart(ImagePartType.Png);
            using (var background = new MemoryStream(page.BackgroundPng))
                backgroundRelationshipId.FeedData(background);

            var widthEmu = PointsToEmu(page.Width);
            var heightEmu = PointsToEmu(page.Height);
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
                        main.GetIdOfPart(backgroundRelationshipId),
                        (uint)(i + 1),
                        widthEmu,
                        heightEmu)))
            };

            foreach (var image in page.Images)
            {
                var imageRelationship = main.AddImagePart(ImagePartType.Png);
                using (var imageStream = new MemoryStream(image.PngBytes))
                    imageRelationship.FeedData(imageStream);
                // Shape ids for images are 10000 + page index * 1000 + the paragraph's current
                // child count, so page index 2 with three children gives 12003; the count grows
                // with each append, so ids stay distinct within the page.
                pageParagraphs[0].Append(new Run(CreateWordImage(
                    main.GetIdOfPart(imageRelationship),
                    (uint)(10000 + i * 1000 + pageParagraphs[0].ChildElements.Count),
                    image,
                    page)));
            }

            // Text and table shape ids start at (page index + 1) * 100000, which keeps them clear
            // of the image ids for the same page.
            pageParagraphs.AddRange(CreateWordTextOverlay(
                page,
                (i + 1) * 100000));

            var section = CreateWordSection(page);
            // Every page except the last carries its section properties inside its final
            // paragraph, which ends that section there; the body-level section properties appended
            // after the loop close the last page instead.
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
        // Exact one-unit line spacing keeps the anchor paragraph from adding visible height, so
        // the absolutely placed boxes it carries do not push later content down.
        var paragraph = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Before = "0",
                    After = "0",
                    Line = "1",
                    LineRule = LineSpacingRuleValues.Exact
                }));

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
            // Table shapes are offset by 50000 from the page's first text id, so on page index 0
            // the first table is 150000, distinct from the text lines as long as a page has fewer
            // than 50000 of them.
            paragraph.Append(CreateWordTableBox(
                page.Tables[tableNumber],
                page,
                firstShapeId + 50000 + tableNumber));
        }
        return new[]{paragraph};
    }

    private static Run CreateWordTableBox(
        ConversionTable table,
        ConversionPage page,
        int shapeId)
    {
        var wordTable = CreateWordTable(table, page);
        var left = table.X * page.Width;
        var top = table.Y * page.Height;
        var width = table.Width * page.Width;
        // Bordered tables get 4 points of padding per row, capped at 48; exact-height tables get
        // 12 and other tables 3.
        var verticalPadding = table.UseExactRowHeights
            ? 12
            : (table.HasBorders ? Math.Min(48, table.RowHeights.Count * 4) : 3);
        // The box is clipped so it never runs past the bottom of the page; with a page height of
        // 792 and top 700, the height is at most 92.
        var height = Math.Min(
            page.Height - top,
            table.Height * page.Height + verticalPadding);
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
    /// The page background, the size of the page at its top left, behind the text.
    /// </summary>
    private static Drawing CreateWordBackground(string relationshipId, uint id, long widthEmu, long heightEmu) =>
        CreateWordPicture(relationshipId, id, $"PDF page background {id}", 0, 0, widthEmu, heightEmu);

    /// <summary>
    /// An image of the page at its place on the page, above the background and behind the text.
    /// </summary>
    private static Drawing CreateWordImage(string relationshipId, uint id, ConversionImage image, ConversionPage page) =>
        CreateWordPicture(relationshipId, id, $"PDF image {id}",
            PointsToEmu(image.X * page.Width),
            PointsToEmu(image.Y * page.Height),
            Math.Max(1, PointsToEmu(image.Width * page.Width)),
            Math.Max(1, PointsToEmu(image.Height * page.Height)));

    /// <summary>
    /// A picture anchored to the page at an offset in EMU, not wrapped by text. The id also orders
    /// the pictures, so later ids lie above earlier ones.
    /// </summary>
    private static Drawing CreateWordPicture(string relationshipId, uint id, string name, long x, long y, long width, long height) =>
        new(new DW.Anchor(
            new DW.SimplePosition { X = 0, Y = 0 },
            new DW.HorizontalPosition(new DW.PositionOffset(x.ToString(CultureInfo.InvariantCulture)))
            {
                RelativeFrom = DW.HorizontalRelativePositionValues.Page
            },
            new DW.VerticalPosition(new DW.PositionOffset(y.ToString(CultureInfo.InvariantCulture)))
            {
                RelativeFrom = DW.VerticalRelativePositionValues.Page
            },
            new DW.Extent { Cx = width, Cy = height },
            new DW.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new DW.WrapNone(),
            new DW.DocProperties { Id = id, Name = name },
            new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
            new A.Graphic(new A.GraphicData(new Pic.Picture(
                new Pic.NonVisualPictureProperties(
                    new Pic.NonVisualDrawingProperties { Id = id, Name = name },
                    new Pic.NonVisualPictureDrawingProperties()),
                new Pic.BlipFill(new A.Blip { Embed = relationshipId }, new A.Stretch(new A.FillRectangle())),
                new Pic.ShapeProperties(
                    new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = width, Cy = height }),
                    new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
            {
                Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
            }))
        {
            DistanceFromTop = 0,
            DistanceFromBottom = 0,
            DistanceFromLeft = 0,
            DistanceFromRight = 0,
            SimplePos = false,
            RelativeHeight = id,
            BehindDoc = true,
            Locked = false,
            LayoutInCell = true,
            AllowOverlap = true
        });
}
