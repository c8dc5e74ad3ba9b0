namespace ZalsaRia.Core.Models;

/// <summary>
/// Describes a repeating text watermark to tile across every page.
/// </summary>
/// <param name="PngData">Optional image data; when null the watermark is rendered from <paramref name="Text"/>.</param>
/// <param name="FontFamily">Font family name.</param>
/// <param name="FontSize">Font size in PDF points (72 pts = 1 in).</param>
public sealed record TextWatermark(
    string Text,
    double Opacity,
    double Rotation,
    byte[]? PngData,
    string FontFamily = "Segoe UI",
    double FontSize = 48.0,
    WatermarkPosition Position = WatermarkPosition.Center);
