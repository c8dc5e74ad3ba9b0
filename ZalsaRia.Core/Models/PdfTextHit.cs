namespace ZalsaRia.Core.Models;

/// <summary>
/// A text string identified on a page during a load pass.
/// </summary>
public sealed record PdfTextHit(
    string Text,
    // Bounding box of the text
    double X, double Y, double Width, double Height,
    double PageWidth, double PageHeight,
    string FontFamily, double FontSize,
    bool Bold, bool Italic,
    // Non-null when this hit represents an existing overlay edit (not original PDF text).
    int? ExistingEditIndex = null,
    // Area to erase behind the text.
    double EraseWidth = 0, double EraseHeight = 0, double EraseX = 0, double EraseY = 0,
    // Colour of the text.
    byte TextRed = 0, byte TextGreen = 0, byte TextBlue = 0);
