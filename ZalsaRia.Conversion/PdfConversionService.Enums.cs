/*
 * Declares two private enums nested in PdfConversionService, usable only inside that partial
 * class.
 */
namespace ZalsaRia.Conversion;

public sealed partial class PdfConversionService
{
    private enum ConversionTarget
    {
        Word,
        PowerPoint
    }
    private enum VerticalMergeKind
    {
        None,
        Restart,
        Continue
    }
}
