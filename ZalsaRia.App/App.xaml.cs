/*
 * Runs the WPF application in one of three modes chosen from the command-line arguments. The first
 * is a long-lived render worker that answers JSON requests read line by line from standard input.
 * The second is a one-shot render worker that writes one page as a PNG file. The third is the
 * interactive viewer. In viewer mode, startup configures file logging under the local app-data
 * folder, copies legacy settings, starts a crash-diagnostics session, installs global exception
 * handlers, loads settings and shows the main window behind a splash screen. The single
 * SettingsService created there is shared by every window, and OnExit saves it before closing
 * diagnostics and the logger.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using ZalsaRia.App.Models;
using ZalsaRia.App.Services;
using ZalsaRia.App.ViewModels;
using ZalsaRia.App.Views;
using ZalsaRia.Core;
using ZalsaRia.Core.Models;
using ZalsaRia.Ocr.Tesseract;
using Serilog;

namespace ZalsaRia.App;

public partial class App : Application
{
    /// <summary>
    /// Stays null in both worker modes and until viewer startup reaches it; until then Settings and
    /// CreateMainWindowViewModel throw, and OpenDocumentWindow returns without doing anything.
    /// </summary>
    private SettingsService? _settings;
    private CrashDiagnosticsService? _diagnostics;

    internal SettingsService Settings => _settings ?? throw new InvalidOperationException("Settings are not initialized.");

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The argument list must match exactly; any extra argument falls through to the checks
        // below.
        if (e.Args.Length == 1 && e.Args[0] == "--zalsaria-render-worker-server")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await RunRenderWorkerServerAsync().ConfigureAwait(true));
            return;
        }

        // Expected arguments are the flag, the source PDF path, the zero-based page index, the
        // target width and the output PNG path.
        if (e.Args.Length == 5 && e.Args[0] == "--zalsaria-render-worker")
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var exitCode = RunRenderWorker(e.Args);
            Shutdown(exitCode);
            return;
        }

        // Until the main window is shown, only an explicit Shutdown call ends the process, so
        // opening or closing the splash cannot end it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var splash = new SplashWindow();
        splash.Show();
        // The delay is started here but awaited only after the main window is built, so setup
        // overlaps it and the splash stays up for at least 350 ms.
        var splashDelay = Task.Delay(350);

        try
        {
            var appDataDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            var baseDirectory = Path.Combine(appDataDirectory, "ZalsaRia");
            Directory.CreateDirectory(baseDirectory);

            // Logs roll daily, with at most 14 files kept and each capped at 1 GiB.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    Path.Combine(baseDirectory, "Logs", "zalsaria-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 1L * 1024 * 1024 * 1024,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            // Settings are migrated once the logger is set, so a failed copy is logged.
            MigrateLegacySettings(Path.Combine(appDataDirectory, "LeoPDF"), baseDirectory);
            _diagnostics = new CrashDiagnosticsService(baseDirectory);
            _diagnostics.StartSession();

            // UI-thread exceptions are logged and reported, then marked handled so the application
            // keeps running.
            DispatcherUnhandledException += (_, args) =>
            {
                Log.Error(args.Exception, "Unexpected UI error");
                MessageBox.Show(
                    "ZalsaRia encountered an unexpected error. Details were written to the local log.",
                    "ZalsaRia",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                args.Handled = true;
            };

            // Marking the exception observed stops a faulted, unawaited task from escalating when
            // it is finalized.
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Log.Error(args.Exception, "Unexpected background task error");
                args.SetObserved();
            };

            // This handler cannot stop termination, so it records the failure in the diagnostics
            // session and flushes the log before the process ends.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                _diagnostics?.UpdateOperation($"Fatal unhandled exception: {args.ExceptionObject}");
                Log.Fatal(args.ExceptionObject as Exception, "Fatal application error");
                Log.CloseAndFlush();
            };

            Log.Information("ZalsaRia starting");
            _settings = new SettingsService(baseDirectory);
            var settings = _settings.Load();
            var mainViewModel = CreateMainWindowViewModel(settings);
            var mainWindow = new MainWindow
            {
                DataContext = mainViewModel
            };
            mainViewModel.Owner = mainWindow;

            await splashDelay;

            MainWindow = mainWindow;
            // From here, closing this window ends the application, even if windows opened through
            // OpenDocumentWindow are still open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();

            await splash.CloseAnimatedAsync();
            mainWindow.Activate();
            // Shown only after the splash has closed, and it blocks until the dialog is dismissed,
            // so the PDF arguments open after it.
            ShowDefaultAppPrompt(mainWindow, settings);

            // Keeps only arguments that name existing files with a .pdf extension in any case, so
            // "Report.PDF" opens while "notes.txt" or a missing path is dropped without notice.
            var inputPaths = e.Args
                .Where(path => File.Exists(path) &&
                               string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase));
            mainViewModel.OpenPaths(inputPaths);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ZalsaRia failed to start");

            // The failure may happen after the splash has already closed, so it is closed only if
            // still visible.
            if (splash.IsVisible)
            {
                splash.Close();
            }

            MessageBox.Show(
                "ZalsaRia could not be started. Please check the application log for details.",
                "ZalsaRia",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(-1);
        }
    }

    /// <summary>
    /// Builds fresh file, render and OCR services for each window; the OCR service receives the
    /// language string "ind+eng".
    /// </summary>
    internal MainWindowViewModel CreateMainWindowViewModel(AppSettings settings)
    {
        if (_settings is null) throw new InvalidOperationException("Settings are not initialized.");
        return new MainWindowViewModel(
            new PdfFileService(),
            new PdfRenderService(),
            settings,
            _settings,
            new TesseractPdfOcrService(null, "ind+eng"),
            _diagnostics);
    }

    /// <summary>
    /// The new window uses the in-memory settings already loaded and shares the same
    /// SettingsService with the other windows.
    /// </summary>
    internal void OpenDocumentWindow(string path)
    {
        if (_settings is null || !File.Exists(path)) return;
        var viewModel = CreateMainWindowViewModel(_settings.Current);
        var window = new MainWindow { DataContext = viewModel };
        viewModel.Owner = window;
        window.Show();
        viewModel.OpenPath(path);
    }

    /// <summary>
    /// On success it writes the PNG and returns exit code 0. On any failure it writes
    /// "&lt;output&gt;.error" with the exception type and message and returns 1; an error while
    /// writing that file is ignored. The password comes from an environment variable instead of the
    /// argument list.
    /// </summary>
    private static int RunRenderWorker(string[] args)
    {
        var outputPath = args[4];

        try
        {
            // Numbers are parsed with the invariant culture; a malformed value throws and goes to
            // the error path.
            var pageIndex = int.Parse(args[2], CultureInfo.InvariantCulture);
            var targetWidth = int.Parse(args[3], CultureInfo.InvariantCulture);
            var password = Environment.GetEnvironmentVariable("ZALSARIA_RENDER_PASSWORD");

            var reference = new PageReference(args[1], pageIndex, 0, null, null, password);
            var page = new PdfRenderService().Render(reference, targetWidth);
            File.WriteAllBytes(outputPath, PngEncoder.Encode(page));
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                File.WriteAllText(outputPath + ".error", ex.GetType().Name + ": " + ex.Message);
            }
            catch
            {
            }

            return 1;
        }
    }

    /// <summary>
    /// Each input line holds one JSON request, and each gets exactly one JSON response line,
    /// flushed at once so the reading process is not left waiting. The loop ends and returns 0 when
    /// standard input closes.
    /// </summary>
    private static async Task<int> RunRenderWorkerServerAsync()
    {
        string? line;
        while ((line = await Console.In.ReadLineAsync().ConfigureAwait(false)) is not null)
        {
            RenderWorkerRequest? request = null;
            RenderWorkerResponse response;
            try
            {
                request = System.Text.Json.JsonSerializer.Deserialize<RenderWorkerRequest>(line)
                          ?? throw new InvalidDataException("Invalid render request.");
                var reference = new PageReference(
                    request.SourcePath,
                    request.PageIndex,
                    0,
                    null,
                    null,
                    request.Password);
                var page = new PdfRenderService().Render(reference, request.TargetWidth);
                await File.WriteAllBytesAsync(request.OutputPath, PngEncoder.Encode(page)).ConfigureAwait(false);
                response = new RenderWorkerResponse(request.Id, true);
            }
            catch (Exception ex)
            {
                // If the line itself cannot be deserialized, no request exists, so the response
                // carries an empty Id.
                response = new RenderWorkerResponse(request?.Id ?? string.Empty, false, ex.GetType().Name + ": " + ex.Message);
            }

            await Console.Out.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(response)).ConfigureAwait(false);
            await Console.Out.FlushAsync().ConfigureAwait(false);
        }

        return 0;
    }

    private void ShowDefaultAppPrompt(Window owner, AppSettings settings)
    {
        if (settings.SuppressDefaultAppPrompt)
        {
            return;
        }

        var dialog = new DefaultAppDialog
        {
            Owner = owner
        };
        // A true dialog result means the user asked to open the system default-apps settings.
        var openSettings = dialog.ShowDialog() == true;

        // "Do not show again" is saved whichever button closed the dialog.
        if (dialog.DoNotShowAgain)
        {
            settings.SuppressDefaultAppPrompt = true;
            _settings?.Save();
        }

        if (!openSettings)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppMachine=ZalsaRia")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to open the ZalsaRia default-app settings page");
            // If the app-specific settings page cannot open, fall back to the general default-apps
            // page; if that fails too, the app goes on without it.
            try
            {
                Process.Start(new ProcessStartInfo("ms-settings:defaultapps")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception fallbackEx)
            {
                Log.Warning(fallbackEx, "Unable to open the default-app settings page");
            }
        }
    }

    /// <summary>
    /// Copies the legacy settings file only when no current settings file exists, so existing
    /// settings are never overwritten; any error is logged and startup continues with fresh
    /// settings.
    /// </summary>
    private static void MigrateLegacySettings(string legacyDirectory, string settingsDirectory)
    {
        try
        {
            var legacySettings = Path.Combine(legacyDirectory, "settings.json");
            var settings = Path.Combine(settingsDirectory, "settings.json");
            if (!File.Exists(settings) && File.Exists(legacySettings))
            {
                File.Copy(legacySettings, settings);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to migrate legacy settings; ZalsaRia will use fresh settings");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // In worker modes both fields are null, so only the log messages and flush run.
        _settings?.Save();
        _diagnostics?.CompleteSession();
        Log.Information("ZalsaRia stopped");
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
