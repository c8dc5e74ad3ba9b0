// Stand-in for the TesseractOCR package's enums; the values are the numbers Debian's `tesseract`
// program takes for --oem and --psm.
namespace TesseractOCR.Enums;

public enum EngineMode
{
    LstmOnly = 1
}

public enum PageSegMode
{
    Auto = 3
}
