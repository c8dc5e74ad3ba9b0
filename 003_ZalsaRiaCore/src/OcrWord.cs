namespace ZalsaRia.Core;

/// <summary>
/// One recognized word with its box given as X, Y, Width and Height.
/// </summary>
public sealed record OcrWord(string Text, double X, double Y, double Width, double Height);
