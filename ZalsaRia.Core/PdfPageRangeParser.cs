/*
 * Turns a comma-separated list of one-based pages or ranges into groups of zero-based page
 * indexes, one group per segment, and rejects any bound outside 1 to pageCount.
 */
namespace ZalsaRia.Core;

public static class PdfPageRangeParser
{
    public static IReadOnlyList<IReadOnlyList<int>> ParseGroups(string value, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("Enter one or more page ranges.", nameof(value));
        List<IReadOnlyList<int>> result = [];
        foreach (string segment in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var bounds = segment.Split('-', StringSplitOptions.TrimEntries);
            // A leading dash such as -2 leaves an empty first bound, and 1-2-3 splits into three
            // parts, so both are rejected.
            if (bounds.Length is < 1 or > 2 || !int.TryParse(bounds[0], out int start) || (bounds.Length == 2 && !int.TryParse(bounds[1], out int _)))
                throw new ArgumentException($"Invalid page range: {segment}", nameof(value));
            int end = bounds.Length == 1 ? start : int.Parse(bounds[1]);
            if (start < 1 || end < start || end > pageCount) throw new ArgumentOutOfRangeException(nameof(value), $"Page range {segment} is outside 1-{pageCount}.");
            // For 3-5 this yields indexes 2, 3, 4; overlapping or repeated groups are kept.
            result.Add(Enumerable.Range(start - 1, end - start + 1).ToArray());
        }
        return result;
    }
}
