namespace ZalsaRia.Core;

/// <summary>
/// One recognized word with its box given as X, Y, Width and Height, and the engine's confidence
/// from 0 to 1; a producer that gives none keeps the default of 1.
/// </summary>
public sealed record OcrWord(string Text, double X, double Y, double Width, double Height, double Confidence = 1);
