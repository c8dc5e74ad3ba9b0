using System.Text;
using System.Xml;

namespace ZalsaRia.Core;

/// <summary>
/// Makes text taken from a PDF safe to write into Office documents.
/// </summary>
public static class PdfTextClean
{
    /// <summary>
    /// Drops what XML cannot hold (control characters other than tab and line breaks, unpaired
    /// surrogates, U+FFFE and U+FFFF) and composes the rest (NFC).
    /// </summary>
    public static string Normalize(string text)
    {
        var builder = new StringBuilder(text.Length);
        for (var index = 0; index < text.Length; index++)
        {
            if (index + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[index + 1], text[index]))
                builder.Append(text, index++, 2);
            else if (XmlConvert.IsXmlChar(text[index]))
                builder.Append(text[index]);
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}
