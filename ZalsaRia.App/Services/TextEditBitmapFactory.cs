/*
 * Renders edited text into a PNG sized to a box given in points. Point sizes are scaled by 4/3,
 * the points-to-pixels ratio at 96 DPI, times 4, and the text is drawn clipped to the box at 96
 * DPI. DrawLines splits the box height evenly among the lines, centres each line in its slot and
 * places it left, centred or right; blank lines keep their slot but draw nothing.
 */
using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalsaRia.Core.Services;
using MediaFlowDirection = System.Windows.FlowDirection;
using MediaPoint = System.Windows.Point;

namespace ZalsaRia.App.Services;

public static class TextEditBitmapFactory
{
    public static byte[] Create(
        string text, string fontFamily, double fontSize, bool bold, bool italic,
        double boxWidthPoints, double boxHeightPoints,
        ZalsaRia.Core.Models.PdfTextAlignment alignment,
        byte textRed, byte textGreen, byte textBlue)
    {
        const double ScaleToPixels = 1.3333333333333333 * 4;
        // A 100 by 20 point box gives 534 by 107 pixels, each side rounded up and at least 1.
        int pixelWidth = Math.Max(1, (int)Math.Ceiling(boxWidthPoints * ScaleToPixels));
        int pixelHeight = Math.Max(1, (int)Math.Ceiling(boxHeightPoints * ScaleToPixels));
        var drawing = new DrawingVisual();
        using (DrawingContext context = drawing.RenderOpen())
        {
            context.PushClip(new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, pixelWidth, pixelHeight)));
            // A 12-point font becomes 64 pixels, matching the scaled box.
            DrawLines(context, text, fontFamily, Math.Max(1, fontSize * ScaleToPixels),
                bold, italic, alignment, new Rect(0, 0, pixelWidth, pixelHeight),
                System.Windows.Media.Color.FromRgb(textRed, textGreen, textBlue));
            context.Pop();
        }
        // Rendered at 96 DPI so one unit in the drawing equals one bitmap pixel.
        var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var memory = new MemoryStream();
        encoder.Save(memory);
        return memory.ToArray();
    }

    private static void DrawLines(
        DrawingContext context,
        string text,
        string fontFamily,
        double fontSize,
        bool bold,
        bool italic,
        ZalsaRia.Core.Models.PdfTextAlignment alignment,
        Rect box,
        System.Windows.Media.Color textColor)
    {
        string[] lines = (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        if (lines.Length == 0)
        {
            lines = [string.Empty];
        }
        // Every line gets an equal share of the box: 107 pixels over two lines gives 53.5 each.
        double lineHeight = box.Height / lines.Length;
        var typeface = new Typeface(
            new FontFamily(fontFamily),
            italic ? FontStyles.Italic : FontStyles.Normal,
            bold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        var brush = new SolidColorBrush(textColor);
        brush.Freeze();
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.Length == 0)
            {
                continue;
            }
            FormattedText formatted = new(
                line,
                System.Globalization.CultureInfo.CurrentUICulture,
                MediaFlowDirection.LeftToRight,
                typeface,
                fontSize,
                brush,
                1);
            double width = formatted.WidthIncludingTrailingWhitespace;
            // Centre and right offsets go negative when a line is wider than the box; the clip
            // crops what falls outside.
            double x = alignment switch
            {
                ZalsaRia.Core.Models.PdfTextAlignment.Center => (box.Width - width) / 2,
                ZalsaRia.Core.Models.PdfTextAlignment.Right => box.Width - width,
                _ => 0
            };
            // Centres the text in its slot; when the text is taller than the slot it starts at the
            // slot top.
            double y = i * lineHeight + Math.Max(0, (lineHeight - formatted.Height) / 2);
            context.PushTransform(new MatrixTransform(1, 0, 0, 1, x, y));
            context.DrawText(formatted, new MediaPoint(0, 0));
            context.Pop();
        }
    }
}
