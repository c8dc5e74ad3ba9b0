/*
 * User preferences stored as JSON: recent files, a prompt-suppression flag, last folder, window
 * size and position, and default zoom, with the shown initializers as defaults.
 */
namespace ZalsaRia.App.Models;

public sealed class AppSettings
{
    public List<string> RecentFiles { get; set; } = [];
    public bool SuppressDefaultAppPrompt { get; set; }
    public string? LastFolder { get; set; }
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 820;
    // Double.NaN means no position has been stored yet.
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double DefaultZoom { get; set; } = 1.0;
}
