/*
 * Tests the settings and crash-diagnostics services against a temporary folder from TestFiles. One
 * test checks that recent files and the last folder survive a reload; the other checks that a
 * session left unfinished is logged once, by the next session's start. Log output is captured by
 * swapping the global Serilog logger for a sink that gathers events into a list.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ZalsaRia.App.Services;

namespace ZalsaRia.Tests;

public sealed class AppServicesTests : IDisposable
{
    private readonly TestFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void Recent_files_of_a_first_run_are_kept_across_a_reload()
    {
        var folder = _files.PathOf("settings");
        var settings = new SettingsService(folder);
        settings.Load();
        for (var file = 0; file < 12; file++) settings.AddRecent(Path.Combine(folder, $"{file}.pdf"));
        // Twelve files plus 5.PDF again: the reload expects ten entries, newest first, with 5.PDF
        // at the front and 5.pdf, 0.pdf and 1.pdf gone, so the list is capped at ten and a path is
        // matched case-insensitively.
        settings.AddRecent(Path.Combine(folder, "5.PDF"));

        var reloaded = new SettingsService(folder).Load();

        Assert.Equal(["5.PDF", "11.pdf", "10.pdf", "9.pdf", "8.pdf", "7.pdf", "6.pdf", "4.pdf", "3.pdf", "2.pdf"],
            reloaded.RecentFiles.Select(Path.GetFileName));
        Assert.Equal(folder, reloaded.LastFolder);
        Assert.True(double.IsNaN(reloaded.WindowLeft));
    }

    [Fact]
    public void A_session_left_without_completing_is_reported_when_the_next_one_starts()
    {
        var events = new LogEvents();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(events).CreateLogger();
        var folder = _files.PathOf("diagnostics");

        var crashed = new CrashDiagnosticsService(folder);
        crashed.StartSession();
        crashed.BeginOperation("Convert to Word", "report.pdf");
        var next = new CrashDiagnosticsService(folder);
        next.StartSession();
        var reported = Assert.Single(events, e => e.MessageTemplate.Text.Contains("ended unexpectedly"));
        Assert.Equal("\"Convert to Word\"", reported.Properties["Operation"].ToString());

        next.CompleteSession();
        // The second session was completed, so this third start finds nothing to report and the
        // count stays at one.
        new CrashDiagnosticsService(folder).StartSession();
        Assert.Single(events, e => e.MessageTemplate.Text.Contains("ended unexpectedly"));
    }

    private sealed class LogEvents : List<LogEvent>, ILogEventSink
    {
        public void Emit(LogEvent logEvent) => Add(logEvent);
    }
}
