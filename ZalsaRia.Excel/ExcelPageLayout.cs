/*
 * Holds one page's size, rendered image, text items, detected tables and images together.
 */
using ZalsaRia.Core.Models;

namespace ZalsaRia.Excel;

internal sealed record ExcelPageLayout(
    double Width,
    double Height,
    RenderedPage Rendered,
    IReadOnlyList<ExcelText> Text,
    IReadOnlyList<ExcelTable> Tables,
    IReadOnlyList<ExcelImage> Images);
