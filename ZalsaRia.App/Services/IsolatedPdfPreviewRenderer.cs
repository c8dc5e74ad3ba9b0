/*
 * Renders PDF pages for preview in a long-lived child process running this same executable,
 * exchanging one JSON line per request and per response over redirected standard input and output.
 * The worker is static and shared by every instance, and WorkerGate lets one request use the pipe
 * at a time. The worker writes a PNG to a temporary path named in the request; that file is loaded
 * into a frozen bitmap, rotated if needed, and deleted. A cancelled or exited worker is discarded
 * and the next call starts a new one.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalsaRia.Core.Models;

namespace ZalsaRia.App.Services;

public sealed class IsolatedPdfPreviewRenderer
{
    /// <summary>
    /// Also guards _worker: EnsureWorker and StopWorker are only called while it is held.
    /// </summary>
    private static readonly SemaphoreSlim WorkerGate = new(1, 1);
    private static Process? _worker;

    public async Task<BitmapSource> RenderAsync(PageReference page, int targetWidth, CancellationToken cancellationToken = default)
    {
        var output = Path.Combine(Path.GetTempPath(), $"ZalsaRia-preview-{Guid.NewGuid():N}.png");
        await WorkerGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var worker = EnsureWorker();
            var request = new RenderWorkerRequest(
                Guid.NewGuid().ToString("N"),
                page.SourcePath,
                page.SourcePageIndex,
                targetWidth,
                output,
                page.SourcePassword);
            try
            {
                await worker.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request)).WaitAsync(cancellationToken).ConfigureAwait(false);
                await worker.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
                var responseText = await worker.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (responseText is null)
                {
                    throw new InvalidDataException("The PDF preview worker stopped unexpectedly.");
                }

                var response = JsonSerializer.Deserialize<RenderWorkerResponse>(responseText)
                    ?? throw new InvalidDataException("The PDF preview worker returned an invalid response.");
                // A reply carrying another request's Id, or a failure flag, is treated as an
                // error; the page number in the message is one-based.
                if (!string.Equals(response.Id, request.Id, StringComparison.Ordinal) || !response.Success)
                {
                    throw new InvalidDataException($"Unable to render PDF page {page.SourcePageIndex + 1}. {response.Error}");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelling mid-exchange may leave an unread reply in the pipe, so the worker is
                // killed rather than reused, where that stale line would be read as the answer to
                // the next request.
                StopWorker(worker);
                throw;
            }
            catch
            {
                // Other errors keep a still-running worker for the next call; only a dead one is
                // cleaned up.
                if (worker.HasExited)
                {
                    StopWorker(worker);
                }
                throw;
            }

            if (!File.Exists(output))
            {
                throw new InvalidDataException("The PDF preview worker did not produce an image.");
            }

            await using var stream = new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.Read);
            var decoded = new BitmapImage();
            decoded.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be closed and the
            // file deleted in finally.
            decoded.CacheOption = BitmapCacheOption.OnLoad;
            decoded.StreamSource = stream;
            decoded.EndInit();
            decoded.Freeze();
            BitmapSource result = decoded;
            if (page.Rotation != 0)
            {
                result = new TransformedBitmap(decoded, new RotateTransform(page.Rotation));
            }
            result.Freeze();
            return result;
        }
        finally
        {
            TryDelete(output);
            WorkerGate.Release();
        }
    }

    private static Process EnsureWorker()
    {
        if (_worker is { HasExited: false })
        {
            return _worker;
        }

        _worker?.Dispose();
        // The worker is this same program started with a special argument, so the current
        // executable's path is required.
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("Unable to locate the ZalsaRia executable.");
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        info.ArgumentList.Add("--zalsaria-render-worker-server");
        _worker = Process.Start(info) ?? throw new InvalidOperationException("Unable to start the PDF preview worker.");
        return _worker;
    }

    private static void StopWorker(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Kill can throw if the process exits between the check and the call; any failure
                // is ignored.
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }

        // Clears the shared field only if it still points at this process.
        if (ReferenceEquals(_worker, process))
        {
            _worker.Dispose();
            _worker = null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}

public sealed record RenderWorkerRequest(string Id, string SourcePath, int PageIndex, int TargetWidth, string OutputPath, string? Password);
