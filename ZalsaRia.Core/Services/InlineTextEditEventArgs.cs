using ZalsaRia.Core.Models;

namespace ZalsaRia.Core.Services;

/// <summary>
/// Raised when the inline editor applies: the text and its format, the editor's offset in page
/// units and its size on screen.
/// </summary>
public sealed record InlineTextEditEventArgs(
    string Text,
    string FontFamily,
    double FontSize,
    bool Bold,
    bool Italic,
    PdfTextAlignment Alignment,
    double OffsetX,
    double OffsetY,
    double DisplayWidth,
    double DisplayHeight);

/// <summary>
/// One nudge of the inline editor, in page units.
/// </summary>
public sealed record InlineTextMoveEventArgs(double DeltaX, double DeltaY);
