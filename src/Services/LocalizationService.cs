/*
 * Supplies localised strings from per-language JSON tables embedded in the assembly. The French
 * table is the fallback, and the key itself is the last resort. At start-up the singleton loads
 * the fallback, then applies the culture saved in settings.json, or fr-FR, without saving it
 * again. SetCulture normalises the code, swaps the current table and sets the UI culture. It then
 * notifies indexer bindings and CultureChanged listeners. Tables are read lazily and cached by
 * two-letter language.
 */
using System.Globalization;
using System.Text.Json;
using NorveRel.Paths;

namespace JalriRel.Services;

/// <summary>
/// Textes localisés : un fichier JSON par langue (ressources Localization/Lang/*.json), le français
/// servant de repli. La langue choisie est gardée dans settings.json.
/// </summary>
public sealed class LocalizationService : System.ComponentModel.INotifyPropertyChanged
{
    public static readonly string[] SupportedCultures = ["fr-FR", "en-US", "de-DE", "es-ES", "it-IT", "pt-PT", "nl-NL", "pl-PL"];

    public static LocalizationService Instance { get; } = new();

    private readonly Dictionary<string, Dictionary<string, string>> _tables = new();
    private Dictionary<string, string> _current = new();
    private Dictionary<string, string> _fallback = new();

    public event EventHandler? CultureChanged;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Texte d'une clé pour les liaisons XAML : {Binding [Cle], Source={x:Static ...Instance}}.</summary>
    public string this[string key] => GetString(key);

    public string Culture { get; private set; } = "fr-FR";

    public static string SettingsPath => AppPaths.File("settings.json");

    private LocalizationService()
    {
        // The fallback is loaded first so lookups are complete as soon as SetCulture raises its
        // notifications. For French, the current table and the fallback are the same cached
        // dictionary.
        _fallback = Table("fr");
        SetCulture(LoadSavedCulture() ?? "fr-FR", false);
    }

    /// <summary>Ramène un code de langue ("en", "EN-gb", "de-DE") à l'une des cultures offertes, sinon fr-FR.</summary>
    public static string NormalizeCulture(string code)
    {
        var lang = (code ?? string.Empty).Trim().Split('-', '_')[0].ToLowerInvariant();
        // Matches on the language part only, so "EN-gb" gives "en-US" and "pt-BR" gives "pt-PT".
        // An unknown language such as "ja", or an empty code, gives fr-FR.
        return SupportedCultures.FirstOrDefault(c => c.StartsWith(lang + "-", StringComparison.Ordinal)) ?? "fr-FR";
    }

    public void SetCulture(string code, bool persist)
    {
        Culture = NormalizeCulture(code);
        // Taking the first two characters works because every normalised culture starts with a
        // two-letter language code.
        _current = Table(Culture[..2]);
        // Only the UI culture changes; Format below uses CurrentCulture, which this line leaves as
        // it was.
        CultureInfo.CurrentUICulture = new CultureInfo(Culture);
        if (persist)
            SaveCulture(Culture);
        // The property name "Item" tells bindings on the indexer to re-read every key in the new
        // language.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item"));
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }

    public string GetString(string key) =>
        _current.TryGetValue(key, out var s) || _fallback.TryGetValue(key, out s) ? s : key;

    public string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, GetString(key), args);

    private Dictionary<string, string> Table(string language)
    {
        // Languages without an embedded resource are cached too, as empty tables, so each resource
        // is looked up at most once.
        if (_tables.TryGetValue(language, out var table))
            return table;
        table = new Dictionary<string, string>(StringComparer.Ordinal);
        using var stream = typeof(LocalizationService).Assembly
            .GetManifestResourceStream($"JalriRel.Localization.Lang.{language}.json");
        if (stream != null)
            table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? table;
        _tables[language] = table;
        return table;
    }

    private static string? LoadSavedCulture()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            // A missing file, a read or parse failure, or a file without "culture" all count as no
            // saved culture.
            return doc.RootElement.TryGetProperty("culture", out var c) ? c.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    private static void SaveCulture(string culture)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.ConfigFolder);
            // Rewrites settings.json with only the culture key, which replaces anything else the
            // file held.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Dictionary<string, string> { ["culture"] = culture }));
        }
        catch
        {
            // Le choix reste actif pour cette exécution.
        }
    }
}
