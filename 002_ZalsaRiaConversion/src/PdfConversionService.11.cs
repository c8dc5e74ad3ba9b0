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
