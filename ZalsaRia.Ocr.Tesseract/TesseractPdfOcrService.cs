/*
 * Recognizes words in a PNG image with the Tesseract engine and returns each word's text, position
 * and size as fractions of the image dimensions, with a confidence from 0 to 1. Before each
 * recognition, every language in the '+'-separated language string must have a .traineddata file
 * in the data folder whose SHA-256 digest matches a fixed table entry, or the call throws. The
 * engine, image and page are created per call and disposed at its end, so calls share only the
 * read-only path and language string.
 */
using ZalsaRia.Core;
using TesseractOCR;
using TesseractOCR.Enums;

namespace ZalsaRia.Ocr.Tesseract;

public sealed class TesseractPdfOcrService : IPdfOcrService
{
    /// <summary>
    /// The limit is 100 × 1024 × 1024 = 104,857,600 bytes; an array of exactly that length passes,
    /// and one byte more is rejected.
    /// </summary>
    private const int MaximumInputBytes = 100 * 1024 * 1024;
    /// <summary>
    /// Maps each allowed language code to the uppercase hex SHA-256 digest its file must have; keys
    /// compare ordinally, so "ENG" finds no entry.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TrustedLanguageDataHashes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["eng"] = "7D4322BD2A7749724879683FC3912CB542F19906C83BCC1A52132556427170B2",
            ["ind"] = "69786901DA87AB8766C1EA7FBB10B28F2110C14DA3F6C8F2735DF131FBA95D88"
        };
    private readonly string _dataPath;
    private readonly string _languages;

    public TesseractPdfOcrService(string? dataPath = null, string languages = "ind+eng")
    {
        // A null path falls back to a tessdata folder beside the application, and either path is
        // made absolute once here.
        _dataPath = Path.GetFullPath(dataPath ?? Path.Combine(AppContext.BaseDirectory, "tessdata"));
        // Only blank strings are rejected here; the individual codes are checked later, at
        // recognition time.
        _languages = string.IsNullOrWhiteSpace(languages)
            ? throw new ArgumentException("At least one OCR language is required.", nameof(languages))
            : languages;
    }

    public Task<IReadOnlyList<OcrWord>> RecognizeAsync(byte[] pngBytes)
    {
        ArgumentNullException.ThrowIfNull(pngBytes);
        if (pngBytes.Length == 0 || pngBytes.Length > MaximumInputBytes)
        {
            throw new ArgumentException("The OCR image must be between 1 byte and 100 MB.", nameof(pngBytes));
        }

        // The check runs on every call before the engine loads the files, so a file changed after
        // construction is still caught.
        EnsureLanguageDataIsTrusted();

        using var engine = new Engine(_dataPath, _languages, EngineMode.LstmOnly);
        using var image = TesseractOCR.Pix.Image.LoadFromMemory(pngBytes);
        using var page = engine.Process(image, PageSegMode.Auto);

        var words = new List<OcrWord>();
        foreach (var block in page.Layout)
        {
            foreach (var paragraph in block.Paragraphs)
            {
                foreach (var line in paragraph.TextLines)
                {
                    foreach (var word in line.Words)
                    {
                        var text = word.Text?.Trim();
                        var box = word.BoundingBox;
                        if (string.IsNullOrWhiteSpace(text) || box is null || box.Value.Width <= 0 || box.Value.Height <= 0)
                        {
                            continue;
                        }

                        // Coordinates become fractions of the image size, so a box at x=300 with
                        // width 150 on a 1500-pixel-wide page gives 0.2 and 0.1. The engine's
                        // confidence, from 0 to 100, becomes a fraction.
                        words.Add(new OcrWord(
                            text,
                            box.Value.X1 / (double)image.Width,
                            box.Value.Y1 / (double)image.Height,
                            box.Value.Width / (double)image.Width,
                            box.Value.Height / (double)image.Height,
                            word.Confidence / 100.0));
                    }
                }
            }
        }

        // All work has already finished synchronously, so the task is returned completed.
        return Task.FromResult<IReadOnlyList<OcrWord>>(words);
    }

    private void EnsureLanguageDataIsTrusted()
    {
        // "ind+eng" yields "ind" and "eng"; empty entries such as those in "ind++eng" are dropped
        // and spaces are trimmed.
        foreach (var language in _languages.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var path = Path.Combine(_dataPath, language + ".traineddata");
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    $"OCR language data is missing for '{language}'.",
                    path);
            }

            if (!TrustedLanguageDataHashes.TryGetValue(language, out var expectedHash))
            {
                throw new InvalidOperationException(
                    $"OCR language '{language}' is not in ZalsaRia's trusted model allowlist.");
            }

            using var stream = File.OpenRead(path);
            // The hex output is uppercase, matching the table, so the ordinal comparison below
            // works.
            var actualHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            if (!actualHash.Equals(expectedHash, StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"OCR language data failed its integrity check: '{language}'. Reinstall ZalsaRia from a trusted package.");
            }
        }
    }
}
