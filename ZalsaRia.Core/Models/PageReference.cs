namespace ZalsaRia.Core.Models;

/// <summary>
/// One page of a document session: a page of a source file plus the user's changes to it.
/// Rotation is the user's extra clockwise turn on top of the source page, kept at 0, 90, 180 or
/// 270.
/// </summary>
public sealed record PageReference(
    string SourcePath,
    int SourcePageIndex,
    int Rotation = 0,
    TextWatermark? Watermark = null,
    IReadOnlyList<PdfTextEdit>? TextEdits = null,
    string? SourcePassword = null)
{
    public PageReference RotateClockwise() => this with { Rotation = (Rotation + 90) % 360 };

    public PageReference RotateCounterClockwise() => this with { Rotation = (Rotation + 270) % 360 };
}
