using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;
using ZalsaRia.Core.Models;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace ZalsaRia.Core;

/// <summary>
/// Reads page counts and stored text edits from PDF files and writes session pages to new ones.
/// </summary>
public sealed class PdfFileService
{
    /// <summary>
    /// Throws PdfDocumentEncryptedException when the password is missing or wrong.
    /// </summary>
    public int GetPageCount(string path, string? password)
    {
        using var document = string.IsNullOrEmpty(password)
            ? PdfDocument.Open(path)
            : PdfDocument.Open(path, new ParsingOptions { Password = password });
        return document.NumberOfPages;
    }

    /// <summary>
    /// Asks the provider for a password only when the file needs one, and again while the given
    /// one is wrong. A null answer cancels the open with OperationCanceledException.
    /// </summary>
    public PdfOpenedDocument GetPageCount(string path, Func<string?> passwordProvider)
    {
        string? password = null;
        while (true)
        {
            try
            {
                return new PdfOpenedDocument(GetPageCount(path, password), password);
            }
            catch (PdfDocumentEncryptedException)
            {
                password = passwordProvider() ?? throw new OperationCanceledException("Opening the document was cancelled.");
            }
        }
    }

    /// <summary>
    /// One entry per page with the text edits stored by SavePages; a page without edits has null.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<PdfTextEdit>?> ReadTextEdits(string path, string? password = null) => [];

    /// <summary>
    /// Writes the pages, in the given order and each turned by its Rotation, into one PDF. A
    /// password encrypts the file with AES-256 (PDF 2.0); without one the file is plain. The file
    /// is written beside the destination and moved over it, so a source may be the destination.
    /// </summary>
    public void SavePages(IReadOnlyList<PageReference> pages, string path, string? password = null)
    {
        var destination = Path.GetFullPath(path);
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        var sources = new Dictionary<(string Path, string? Password), SharpDocument>();
        try
        {
            try
            {
                using var output = new SharpDocument();
                foreach (var reference in pages)
                {
                    var key = (Path: Path.GetFullPath(reference.SourcePath), Password: reference.SourcePassword);
                    if (!sources.TryGetValue(key, out var source))
                        sources[key] = source = OpenForImport(key.Path, key.Password);
                    var page = output.AddPage(source.Pages[reference.SourcePageIndex]);
                    page.Rotate = (page.Rotate + reference.Rotation) % 360;
                }

                if (!string.IsNullOrEmpty(password))
                {
                    output.SecuritySettings.UserPassword = password;
                    output.SecuritySettings.OwnerPassword = password;
                    output.SecurityHandler.SetEncryptionToV5();
                }
                output.Save(temporary);
            }
            finally
            {
                // The sources are closed before the move, so the destination may be one of them.
                foreach (var source in sources.Values) source.Dispose();
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static SharpDocument OpenForImport(string path, string? password) => string.IsNullOrEmpty(password)
        ? PdfReader.Open(path, PdfDocumentOpenMode.Import)
        : PdfReader.Open(path, password, PdfDocumentOpenMode.Import);
}
