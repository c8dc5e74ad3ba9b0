/*
 * Builds a TextWatermark by laying out the trimmed text in a centred, semi-bold, padded TextBlock,
 * rendering it at its natural size and encoding it as PNG. The font size is clamped to 8 to 144
 * points and scaled by 4/3 times RenderScale; opacity sets the alpha of the fixed brush colour.
 * The returned watermark keeps the given opacity and rotation with the clamped font size.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MediaPoint = System.Windows.Point;
using ZalsaRia.Core.Models;
using ZalsaRia.Core.Services;

namespace ZalsaRia.App.Services;

public static class WatermarkBitmapFactory
{
    private const double RenderScale = 4.0;

    /// <summary>
    /// Returns a <see cref="TextWatermark"/> carrying the watermark text rendered
    /// as a PNG at natural position with no rotation applied.
    /// </summary>
    public static TextWatermark Create(
        string text,
        double opacity,
        double rotation,
        string fontFamily,
        double fontSize,
        WatermarkPosition position)
    {
        string content = text.Trim();
        // Example: 48 points becomes 256 pixels at the 4x render scale.
        double safeFontSize = Math.Clamp(fontSize, 8, 144);
        var block = new TextBlock
        {
            Text = content,
            FontFamily = new FontFamily(fontFamily),
            FontSize = safeFontSize * 1.3333333333333333 * RenderScale,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                (byte)Math.Round(Math.Clamp(opacity, 0.05, 0.9) * 255), 72, 79, 89)),
            Padding = new Thickness(48, 24, 48, 24),
            TextAlignment = TextAlignment.Center
        };
        // Measuring with unbounded space gives the text's natural size plus padding, which becomes
        // the bitmap size.
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        int width = Math.Max(1, (int)Math.Ceiling(block.DesiredSize.Width));
        int height = Math.Max(1, (int)Math.Ceiling(block.DesiredSize.Height));
        block.Arrange(new Rect(0, 0, width, height));

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(block);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var memory = new MemoryStream();
        encoder.Save(memory);

        return new TextWatermark(content, opacity, rotation, memory.ToArray(),
            fontFamily, safeFontSize, position);
    }
}
