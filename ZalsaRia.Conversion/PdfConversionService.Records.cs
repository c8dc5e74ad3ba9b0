using System.Globalization;

namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    private sealed partial record ConversionPage;

    /// <summary>
    /// Words holds only the text items in this line; Y and Height describe the line as a whole, not
    /// any single word.
    /// </summary>
    private sealed record ConversionLine(double Y, double Height, IReadOnlyList<ConversionText> Words);

    /// <summary>
    /// PngBytes is held by reference, so changing the array after construction also changes this
    /// record's content, even though the record is otherwise immutable.
    /// </summary>
    private sealed record ConversionImage(byte[] PngBytes, double X, double Y, double Width, double Height, bool IsForegroundObject = false);

    private sealed record ConversionRegion(double X, double Y, double Width, double Height, bool IsForegroundObject = false);

    /// <summary>
    /// Coordinate gives the fixed position of the segment, and Start and End give the span it
    /// covers along the other axis.
    /// </summary>
    private sealed record RasterSegment(double Coordinate, double Start, double End);

    /// <summary>
    /// A word or line of text: its box in fractions of the page, origin top left, its font, its
    /// colour as "RRGGBB", and whether it needs a white background behind it.
    /// </summary>
    private sealed record ConversionText(
        string Text,
        double X,
        double Y,
        double Width,
        double Height,
        string FontFamily,
        double FontSize,
        bool Bold,
        bool Italic,
        string ColorHex,
        bool KnockoutBackground)
    {
        public double XMin => X;
        public double XMax => X + Width;
        public double YMin => Y;
        public double YMax => Y + Height;
        public bool IsBold => Bold;
        public bool IsItalic => Italic;

        /// <summary>
        /// The text layer tells nothing of small capitals, raised or lowered text or horizontal
        /// scaling, so these keep their plain values; HorizontalScale is a percentage.
        /// </summary>
        public bool IsSmallCaps => false;
        public bool IsSuperscript => false;
        public bool IsSubscript => false;
        public double HorizontalScale => 100;

        /// <summary>
        /// Names the text by its place on the page, in ten-thousandths of the page.
        /// </summary>
        public string Id => string.Create(CultureInfo.InvariantCulture, $"{X * 10000:0}_{Y * 10000:0}");
    }

    /// <summary>
    /// A table cell at a row and column, spanning ColumnSpan columns, with its text.
    /// </summary>
    private sealed record ConversionTableCell(
        int Row,
        int Column,
        int ColumnSpan,
        IReadOnlyList<ConversionText> Text,
        VerticalMergeKind VerticalMerge);

    /// <summary>
    /// A page background with its text removed, the same before its graphics were removed, and
    /// those graphics as images.
    /// </summary>
    private sealed record BackgroundExtraction(
        byte[] BackgroundPng,
        byte[] CompositeBackgroundPng,
        IReadOnlyList<ConversionImage> Graphics);

    private sealed partial record ConversionTable(
        double X,
        double Y,
        double Width,
        double Height,
        IReadOnlyList<double> ColumnWidths,
        IReadOnlyList<double> RowHeights,
        IReadOnlyList<ConversionTableCell> Cells,
        bool HasBorders,
        bool UseExactRowHeights = false,
        bool PreserveHorizontalTextPosition = false);
}
