namespace ZalsaRia.Core.Models;

/// <summary>Nine-cell grid position for placing a watermark on a PDF page.</summary>
public enum WatermarkPosition
{
    /// <summary>
    /// Declaration order maps to row-major grid cells; reordering changes placement.
    /// </summary>
    TopLeft, TopCenter, TopRight,
    CenterLeft, Center, CenterRight,
    BottomLeft, BottomCenter, BottomRight,
    /// <summary>Along the page diagonal, after the grid cells so they keep their values.</summary>
    Diagonal,
}
