// Stand-in for the TesseractOCR package's Engine: it hands the recognition to Debian's `tesseract`
// program (packages tesseract-ocr, tesseract-ocr-eng, tesseract-ocr-ind) and reads its TSV output.
using System.Diagnostics;
using System.Globalization;
using TesseractOCR.Enums;

namespace TesseractOCR;

/// <summary>
/// Recognises text with the language data in a folder, for one or more languages joined by '+'.
/// </summary>
public sealed class Engine : IDisposable
{
    private readonly string _dataPath;
    private readonly string _languages;
    private readonly EngineMode _mode;

    public Engine(string dataPath, string languages, EngineMode mode)
    {
        _dataPath = dataPath;
        _languages = languages;
        _mode = mode;
    }

    public Page Process(Pix.Image image, PageSegMode mode)
    {
        var info = new ProcessStartInfo("tesseract")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // The tsv config file is not found under a custom data folder, so the option is set
        // directly.
        foreach (var argument in new[]
                 {
                     "stdin", "stdout", "--tessdata-dir", _dataPath, "-l", _languages,
                     "--oem", ((int)_mode).ToString(CultureInfo.InvariantCulture),
                     "--psm", ((int)mode).ToString(CultureInfo.InvariantCulture), "-c", "tessedit_create_tsv=1"
                 })
            info.ArgumentList.Add(argument);
        using var process = System.Diagnostics.Process.Start(info)
            ?? throw new InvalidOperationException("The tesseract program could not be started.");
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        process.StandardInput.BaseStream.Write(image.Data);
        process.StandardInput.Close();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"tesseract failed with exit code {process.ExitCode}: {errors.Result.Trim()}");
        return Page.FromTsv(output.Result);
    }

    public void Dispose()
    {
    }
}
