namespace ZalsaRia.Core.Models;

/// <summary>
/// The page count of an opened file and the password that opened it; Password is null for a file
/// without an open password.
/// </summary>
public sealed record PdfOpenedDocument(int PageCount, string? Password);
