/*
 * Holds one text replacement on a PDF page as an immutable record: the original and new text,
 * placement, page size, font, colours and PNG bytes.
 */
namespace ZalsaRia.Core.Models;

/// <summary>
/// Background defaults to white and text to black; record equality compares PngData by reference,
/// not by its bytes.
/// </summary>
public sealed record PdfTextEdit(
    string OriginalText,
    string ReplacementText,
    double X,
    double Y,
    double Width,
    double Height,
    double PageWidth,
    double PageHeight,
    string FontFamily,
    double OriginalFontSize,
    double FontSize,
    bool Bold,
    bool Italic,
    PdfTextAlignment Alignment,
    double OffsetX,
    double OffsetY,
    byte[] PngData,
    byte BackgroundRed = 255,
    byte BackgroundGreen = 255,
    byte BackgroundBlue = 255,
    bool IsCommitted = false,
    double EraseWidth = 0,
    double EraseHeight = 0,
    double EraseX = 0,
    double EraseY = 0,
    byte TextRed = 0,
    byte TextGreen = 0,
    byte TextBlue = 0);
