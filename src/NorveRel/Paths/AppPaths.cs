namespace NorveRel.Paths;

/// <summary>Dossier des fichiers écrits par le programme (LocalApplicationData/JalriRel).</summary>
public static class AppPaths
{
    public static string ConfigFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalriRel");

    public static string WindowState => Path.Combine(ConfigFolder, "window-state.json");

    public static string File(string name) => Path.Combine(ConfigFolder, name);
}
