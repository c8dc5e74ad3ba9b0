namespace ZalsaRia.Core.Models;

/// <summary>
/// A rasterised PDF page held as a flat pixel byte array.
/// </summary>
public sealed record RenderedPage(
    byte[] Pixels,
    int Width,
    int Height,
    int Stride); // bytes per row
