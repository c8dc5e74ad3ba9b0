using ZalsaRia.Core.Models;

namespace ZalsaRia.Core;

/// <summary>
/// OCR abstraction. Core knows only about this interface; callers supply the
/// concrete implementation.
/// </summary>
public interface IPdfOcrService
{
    /// <summary>
    /// Recognise text in <paramref name="pngBytes"/> (a PNG-encoded page image).
    /// Returns one <see cref="OcrWord"/> per recognised word.
    /// </summary>
    Task<IReadOnlyList<OcrWord>> RecognizeAsync(byte[] pngBytes);
}
