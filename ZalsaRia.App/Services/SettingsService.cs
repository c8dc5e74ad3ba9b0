/*
 * Loads and saves AppSettings as indented JSON in settings.json under the given directory, keeping
 * the live copy in Current. Load replaces Current only when the file exists and parses; AddRecent
 * updates the recent list and last folder, then saves at once. Read and write failures are logged
 * as warnings and never thrown.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalsaRia.App.Models;
using Serilog;

namespace ZalsaRia.App.Services;

public sealed class SettingsService(string appDataDirectory)
{
    private readonly string _path = Path.Combine(appDataDirectory, "settings.json");
    // The window position is NaN until one is stored, which JSON numbers cannot hold otherwise.
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    public AppSettings Current { get; private set; } = new();

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                // A file holding JSON null yields fresh defaults instead of a null Current.
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new();
            }
        }
        catch (Exception ex)
        {
            // On a read or parse failure Current keeps its previous value, which is the defaults
            // on first load.
            Log.Warning(ex, "Unable to load settings");
        }
        return Current;
    }

    public void AddRecent(string path)
    {
        // Removes any case-insensitive duplicate so the path moves to the front, then trims the
        // list to the 10 newest.
        Current.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Current.RecentFiles.Insert(0, path);
        if (Current.RecentFiles.Count > 10)
        {
            Current.RecentFiles.RemoveRange(10, Current.RecentFiles.Count - 10);
        }

        Current.LastFolder = Path.GetDirectoryName(path);
        Save();
    }

    public void Save()
    {
        try
        {
            // Creates the settings directory if needed, since the first save may run before it
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Current, JsonOptions));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Unable to save settings");
        }
    }
}
