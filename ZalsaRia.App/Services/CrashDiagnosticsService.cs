/*
 * Keeps a JSON heartbeat file, Logs/last-session.json, describing what the app is doing, so the
 * next launch can tell whether the previous one ended cleanly. StartSession runs first at launch:
 * it reads the old file, warns if its CleanShutdown flag is false, then overwrites it with a fresh
 * record. The operation methods each replace the in-memory record with a modified copy and rewrite
 * the file, and CompleteSession is the only call that sets CleanShutdown to true. Every update
 * goes through one lock, so the record and the file change together.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Serilog;

namespace ZalsaRia.App.Services;

public sealed class CrashDiagnosticsService
{
    private readonly string _statePath;
    private readonly object _sync = new();
    private DiagnosticState _state;

    public CrashDiagnosticsService(string appDataDirectory)
    {
        var logsDirectory = Path.Combine(appDataDirectory, "Logs");
        Directory.CreateDirectory(logsDirectory);
        _statePath = Path.Combine(logsDirectory, "last-session.json");
        // Held in memory only; nothing is written until StartSession, so the previous session's
        // file is still there when StartSession reads it.
        _state = NewState("Starting ZalsaRia");
    }

    public void StartSession()
    {
        lock (_sync)
        {
            // Read before the write below, since WriteState replaces the very file that records
            // how the last run ended.
            var previous = ReadState();
            // A missing or unreadable file gives null and is not reported as a crash.
            if (previous is not null && !previous.CleanShutdown)
            {
                Log.Warning(
                    "Previous ZalsaRia session ended unexpectedly. Last operation: {Operation}. Details: {Details}. Last heartbeat UTC: {HeartbeatUtc}. Process ID: {ProcessId}",
                    previous.Operation,
                    previous.Details,
                    previous.HeartbeatUtc,
                    previous.ProcessId);
            }

            _state = NewState("Application startup");
            WriteState();
        }
    }

    public void BeginOperation(string operation, string details)
    {
        lock (_sync)
        {
            // CleanShutdown is reset here so a crash during this operation shows up at the next
            // launch.
            _state = _state with
            {
                Operation = operation,
                Details = details,
                OperationStartedUtc = DateTimeOffset.UtcNow,
                HeartbeatUtc = DateTimeOffset.UtcNow,
                CleanShutdown = false,
                ManagedMemoryBytes = GC.GetTotalMemory(false),
                WorkingSetBytes = Process.GetCurrentProcess().WorkingSet64
            };
            WriteState();
        }
    }

    public void UpdateOperation(string details)
    {
        lock (_sync)
        {
            _state = _state with
            {
                Details = details,
                HeartbeatUtc = DateTimeOffset.UtcNow,
                ManagedMemoryBytes = GC.GetTotalMemory(false),
                WorkingSetBytes = Process.GetCurrentProcess().WorkingSet64
            };
            WriteState();
        }
    }

    public void CompleteOperation(string details)
    {
        lock (_sync)
        {
            // Marks the app idle but leaves CleanShutdown as it was, so an exit without
            // CompleteSession still counts as unexpected.
            _state = _state with
            {
                Operation = "Idle",
                Details = details,
                OperationStartedUtc = null,
                HeartbeatUtc = DateTimeOffset.UtcNow,
                ManagedMemoryBytes = GC.GetTotalMemory(false),
                WorkingSetBytes = Process.GetCurrentProcess().WorkingSet64
            };
            WriteState();
        }
    }

    public void CompleteSession()
    {
        lock (_sync)
        {
            _state = _state with
            {
                Operation = "Application exit",
                Details = "ZalsaRia closed normally.",
                HeartbeatUtc = DateTimeOffset.UtcNow,
                CleanShutdown = true,
                ManagedMemoryBytes = GC.GetTotalMemory(false),
                WorkingSetBytes = Process.GetCurrentProcess().WorkingSet64
            };
            WriteState();
        }
    }

    private DiagnosticState? ReadState()
    {
        try
        {
            return File.Exists(_statePath)
                ? JsonSerializer.Deserialize<DiagnosticState>(File.ReadAllText(_statePath))
                : null;
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so a bad file does not stop startup.
            Log.Warning(ex, "Unable to read previous crash diagnostic state");
            return null;
        }
    }

    private void WriteState()
    {
        // Process ID plus a GUID keeps each temporary name unique, so concurrent writers do not
        // share a temp file.
        var temporaryPath = $"{_statePath}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
            // The finished file replaces the old one in a single move; a locked target is retried
            // after waits of 25, 50 and 75 ms, and a failure on the fourth attempt falls to the
            // outer catch and is logged.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.Move(temporaryPath, _statePath, overwrite: true);
                    return;
                }
                catch (IOException) when (attempt < 4)
                {
                    Thread.Sleep(attempt * 25);
                }
                catch (UnauthorizedAccessException) when (attempt < 4)
                {
                    Thread.Sleep(attempt * 25);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to write crash diagnostic heartbeat");
        }
        finally
        {
            try
            {
                // Left behind only when the write or move failed; a successful move has already
                // consumed it.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Unable to remove temporary crash diagnostic heartbeat file");
            }
        }
    }

    private static DiagnosticState NewState(string operation)
    {
        var now = DateTimeOffset.UtcNow;
        return new DiagnosticState(
            Environment.ProcessId,
            now,
            now,
            null,
            operation,
            null,
            false,
            GC.GetTotalMemory(false),
            Process.GetCurrentProcess().WorkingSet64);
    }

    /// <summary>
    /// Serialized as the heartbeat file's contents; the two memory figures are sampled at each
    /// update.
    /// </summary>
    private sealed record DiagnosticState(
        int ProcessId,
        DateTimeOffset SessionStartedUtc,
        DateTimeOffset HeartbeatUtc,
        DateTimeOffset? OperationStartedUtc,
        string Operation,
        string? Details,
        bool CleanShutdown,
        long ManagedMemoryBytes,
        long WorkingSetBytes);
}
