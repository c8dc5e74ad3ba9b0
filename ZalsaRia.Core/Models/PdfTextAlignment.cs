namespace ZalsaRia.Core.Models;

/// <summary>Text alignment within a text box.</summary>
public enum PdfTextAlignment { Left, Center, Right }
