/*
 * Renders one PDF page to a four-byte-per-pixel bitmap through Docnet, opening the document anew
 * on each call. A static semaphore lets only one render run at a time across all instances, and
 * WaitForIdleAsync lets callers wait until any render in progress finishes.
 */
using Docnet.Core;
using Docnet.Core.Models;
using ZalsaRia.Core.Models;

namespace ZalsaRia.Core;

public sealed class PdfRenderService
{
    private static readonly SemaphoreSlim RenderGate = new(1, 1);

    public RenderedPage Render(PageReference page, int targetWidth)
        => Render(page, targetWidth, CancellationToken.None);

    public RenderedPage Render(PageReference page, int targetWidth, CancellationToken cancellationToken)
    {
        if (targetWidth is < 32 or > 6000) throw new ArgumentOutOfRangeException(nameof(targetWidth));
        cancellationToken.ThrowIfCancellationRequested();
        // Cancellation is checked again after the wait, so a request cancelled while queued never
        // opens the file.
        RenderGate.Wait(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var reader = string.IsNullOrEmpty(page.SourcePassword)
                ? DocLib.Instance.GetDocReader(page.SourcePath, new PageDimensions(targetWidth, targetWidth * 2))
                : DocLib.Instance.GetDocReader(page.SourcePath, page.SourcePassword, new PageDimensions(targetWidth, targetWidth * 2));
            using var pageReader = reader.GetPageReader(page.SourcePageIndex);
            int width = pageReader.GetPageWidth(), height = pageReader.GetPageHeight();
            if (width <= 0 || height <= 0 || width > 12_000 || height > 12_000) throw new InvalidDataException($"PDFium returned invalid page dimensions: {width} x {height}.");
            var bytes = pageReader.GetImage(RenderFlags.RenderAnnotations);
            // For an 800 x 1100 page the bitmap must hold at least 3,520,000 bytes, and the
            // returned stride is 3,200.
            int expectedLength = checked(width * height * 4);
            if (bytes.Length < expectedLength) throw new InvalidDataException("PDFium returned an incomplete page bitmap.");
            cancellationToken.ThrowIfCancellationRequested();
            return new(bytes, width, height, width * 4);
        }
        finally
        {
            RenderGate.Release();
        }
    }

    /// <summary>
    /// Takes the gate and releases it at once, so it completes only when no render holds it.
    /// </summary>
    public static async Task WaitForIdleAsync(CancellationToken cancellationToken = default)
    {
        await RenderGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        RenderGate.Release();
    }
}
