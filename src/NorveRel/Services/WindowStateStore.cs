/*
 * Saves the window's size, position and state as indented JSON in the app config folder and reads
 * them back. Any I/O or parse failure is treated as having no saved state.
 */
using System.Text.Json;
using NorveRel.Paths;

namespace NorveRel.Services;

public static class WindowStateStore
{
    public static WindowState? Load()
    {
        try { var path = AppPaths.WindowState; return File.Exists(path) ? JsonSerializer.Deserialize<WindowState>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) : null; }
        catch { return null; }
    }
    public static void Save(WindowState state)
    {
        try { Directory.CreateDirectory(AppPaths.ConfigFolder); File.WriteAllText(AppPaths.WindowState, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true })); } catch { }
    }
}
/// <summary>
/// Left and Top default to NaN when the JSON omits them, and Maximized holds the window state as a
/// string.
/// </summary>
public sealed class WindowState { public double Width { get; set; } = 1280; public double Height { get; set; } = 820; public double Left { get; set; } = double.NaN; public double Top { get; set; } = double.NaN; public string Maximized { get; set; } = "Normal"; }
