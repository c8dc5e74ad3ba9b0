// Stand-in for the TesseractOCR package's page layout: blocks, paragraphs, lines and words, built
// from the TSV rows that Debian's `tesseract` prints.
using System.Globalization;

namespace TesseractOCR;

public sealed class Page : IDisposable
{
    private Page(IReadOnlyList<Block> layout) => Layout = layout;

    public IReadOnlyList<Block> Layout { get; }

    /// <summary>
    /// Reads the word rows (level 5) of tesseract's TSV: level, page, block, paragraph, line, word,
    /// left, top, width, height, confidence and text, and groups them by block, paragraph and line
    /// in the order they come.
    /// </summary>
    internal static Page FromTsv(string tsv)
    {
        var words = tsv.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.TrimEnd('\r').Split('\t'))
            .Where(fields => fields.Length >= 12 && fields[0] == "5")
            .Select(fields => (Block: fields[2], Paragraph: fields[3], Line: fields[4], Word: new Word(
                fields[11],
                new Rect(Number(fields[6]), Number(fields[7]), Number(fields[8]), Number(fields[9])),
                float.Parse(fields[10], CultureInfo.InvariantCulture))));
        return new Page(words
            .GroupBy(word => word.Block)
            .Select(block => new Block(block
                .GroupBy(word => word.Paragraph)
                .Select(paragraph => new Paragraph(paragraph
                    .GroupBy(word => word.Line)
                    .Select(line => new TextLine(line.Select(word => word.Word).ToArray()))
                    .ToArray()))
                .ToArray()))
            .ToArray());

        static int Number(string text) => int.Parse(text, CultureInfo.InvariantCulture);
    }

    public void Dispose()
    {
    }
}

public sealed record Block(IReadOnlyList<Paragraph> Paragraphs);

public sealed record Paragraph(IReadOnlyList<TextLine> TextLines);

public sealed record TextLine(IReadOnlyList<Word> Words);

/// <summary>
/// A recognised word; Confidence is tesseract's, from 0 to 100.
/// </summary>
public sealed record Word(string Text, Rect? BoundingBox, float Confidence);

/// <summary>
/// A box in image pixels from its top-left corner.
/// </summary>
public readonly record struct Rect(int X1, int Y1, int Width, int Height);
