namespace ZalsaRia.Core.Models;

/// <summary>
/// A highlighted box in fractions of the page, origin at the top left.
/// </summary>
public sealed record PdfHighlight(double X, double Y, double Width, double Height);

/// <summary>
/// One page that holds the searched text: its index in the session, its one-based number, a
/// snippet around the first match, the match count and one highlight per matched word.
/// </summary>
public sealed record PdfSearchResult(
    int PageIndex,
    int PageNumber,
    string Snippet,
    int MatchCount,
    IReadOnlyList<PdfHighlight> Highlights)
{
    /// <summary>
    /// The search list shows this text, as it has no item template.
    /// </summary>
    public override string ToString() => $"Page {PageNumber} ({MatchCount}): {Snippet}";
}
