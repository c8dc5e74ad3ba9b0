/*
 * Positional records carry laid-out content: styled text, PNG images, graphic regions, table grids
 * and line segments, each placed by X and Y coordinates.
 */
using System.Collections.Generic;

namespace ZalsaRia.Excel;

internal sealed record ExcelText(
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    string FontFamily,
    double FontSize,
    bool Bold,
    bool Italic,
    string ColorHex);

/// <summary>
/// IsForegroundObject defaults to false, so callers can omit it.
/// </summary>
internal sealed record ExcelImage(
    byte[] PngBytes,
    double X,
    double Y,
    double Width,
    double Height,
    bool IsForegroundObject = false);

/// <summary>
/// The same optional false default applies here.
/// </summary>
internal sealed record ExcelGraphicRegion(
    double X,
    double Y,
    double Width,
    double Height,
    bool IsForegroundObject = false);

internal sealed record ExcelTable(
    double X,
    double Y,
    double Width,
    double Height,
    IReadOnlyList<double> Columns,
    IReadOnlyList<double> Rows);

internal sealed record LineSegment(
    bool Horizontal,
    double Coordinate,
    double Start,
    double End);
