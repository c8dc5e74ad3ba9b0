using System.Globalization;

namespace ZalsaRia.Core;

/// <summary>
/// Counts what a reader sees in converted text.
/// </summary>
public static class ConversionTextElements
{
    /// <summary>
    /// The visible characters: text elements (a letter with its combining marks counts once) that
    /// are not white space.
    /// </summary>
    public static int Count(string text)
    {
        var count = 0;
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
            if (!string.IsNullOrWhiteSpace(elements.GetTextElement())) count++;
        return count;
    }
}
