namespace ZalsaRia.Core.Models;

/// <summary>
/// The open password a saved document is encrypted with. The length and byte rules are checked by
/// PdfDocumentSession.SetPasswordSecurity, not here.
/// </summary>
public sealed record PdfPasswordSecurity(string OpenPassword);
