using System.Text.Json;
using NorveRel.Paths;

namespace JalriRel.Services;

/// <summary>Liste enregistrée en JSON dans le dossier de configuration ; valeurs par défaut tant qu'aucun fichier n'existe.</summary>
public abstract class JsonListStore<T>(string fileName, Func<List<T>> defaults)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _path = AppPaths.File(fileName);

    public List<T> GetDefinitions()
    {
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<List<T>>(File.ReadAllText(_path), JsonOptions) ?? defaults();
        }
        catch
        {
            // fichier illisible : valeurs par défaut
        }
        return defaults();
    }

    public void SaveDefinitions(List<T> items)
    {
        Directory.CreateDirectory(AppPaths.ConfigFolder);
        File.WriteAllText(_path, JsonSerializer.Serialize(items, JsonOptions));
    }
}
