/*
 * Reads the test catalogue, either embedded in the assembly or from a file, into version, analyser
 * and test entries. Protocol and version questions are answered from the embedded copy. That copy
 * is read once, on first use, through a lazy value shared by every static member and by TestsOf.
 * ResolveSampleFilePath chooses an explicit path first, then a per-version file in the
 * configuration folder, then the shipped path. LoadSample reads the chosen path only if the file
 * exists, and otherwise returns the embedded copy.
 */
using System.Text.Json;
using NorveRel.Paths;

namespace JalriRel.Services;

/// <summary>
/// Catalogue des tests livré avec le programme (Assets/Catalogues/catalogue.json) : versions de catalogue
/// par protocole, automates et leurs tests (code LIS, libellé, unité, plage de référence).
/// Un fichier catalogue-&lt;version&gt;.json du dossier de configuration remplace le catalogue livré pour cette version.
/// </summary>
public sealed class ResultCatalogManager
{
    public const string ShippedCataloguePath = "Assets/Catalogues/catalogue.json";
    /// <summary>
    /// Lets JSON property names differ in case from the class properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// With the default Lazy mode, the resource is read at most once and every access shares the
    /// same object.
    /// </summary>
    private static readonly Lazy<SampleCatalog> Shipped = new(() => Read(null));

    /// <summary>
    /// ReferenceRange is text such as "3.5-5.0". The result-generation defaults parse it into
    /// numeric bounds when it has that low-high form.
    /// </summary>
    public sealed class TestEntry
    {
        public string LisCode { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public string Unit { get; set; } = string.Empty;
        public string ReferenceRange { get; set; } = string.Empty;
    }

    public sealed class AnalyzerEntry
    {
        public string Name { get; set; } = string.Empty;
        public string ProfileKey { get; set; } = string.Empty;
        public bool MultiParameter { get; set; }
        public List<TestEntry> Tests { get; set; } = new();
    }

    public sealed class VersionEntry
    {
        public string Version { get; set; } = string.Empty;
        public List<string> Protocols { get; set; } = new();
        /// <summary>
        /// Marks the version that ResolveProtocolOutputVersion falls back to when no specification
        /// is chosen. The first matching entry wins.
        /// </summary>
        public bool System { get; set; }
    }

    public sealed class SampleCatalog
    {
        public List<VersionEntry> Versions { get; set; } = new();
        public List<AnalyzerEntry> Analyzers { get; set; } = new();
    }

    public sealed record ProtocolOutputCapabilityContext(string Protocol, string ResolvedVersion, string InboundCommand, bool StreamInitialRequestState);

    public sealed record ResultGenerationScenario(string SampleScenario, string Dilution, string InstrumentError, bool Low, bool Normal, bool High, bool Error);

    public sealed class SampleSeriesOptions
    {
        public string? SampleBarcode { get; init; }
        public string? AnalyzerProfileKey { get; init; }
        public string PresenceIndicators { get; init; } = string.Empty;
        public ResultGenerationScenario? ResultGenerationScenario { get; init; }
        public ScenarioBanksDialogResult? Surcharge { get; init; }
    }

    /// <summary>
    /// Every caller gets the same mutable object, so a change made through one reference is seen by
    /// all.
    /// </summary>
    public static SampleCatalog ShippedSample => Shipped.Value;

    /// <summary>Tests des automates du catalogue livré ; tous les automates quand la clé de profil est nulle.</summary>
    public IEnumerable<TestEntry> TestsOf(string? analyzerProfileKey) =>
        ShippedSample.Analyzers.Where(a => analyzerProfileKey is null || a.ProfileKey == analyzerProfileKey).SelectMany(a => a.Tests);

    /// <summary>Version de sortie : la spécification HL7 choisie, sinon la version système du protocole.</summary>
    public static string ResolveProtocolOutputVersion(string protocol, string? spec) =>
        !string.IsNullOrWhiteSpace(spec)
            ? spec
            : ShippedSample.Versions.FirstOrDefault(v => v.System && v.Protocols.Contains(protocol))?.Version ?? string.Empty;

    public static bool IsProtocolOutputSupported(ProtocolOutputCapabilityContext context, out string reason)
    {
        // The version is checked first, so an unsupported version gives its reason even when the
        // command is also refused. Otherwise the commands "S" and "P" are refused for any protocol
        // other than ASTM E1381.
        reason = !LisProtocolSpecs.GetSupportedAssetVersions(context.Protocol).Contains(context.ResolvedVersion)
            ? $"La version {context.ResolvedVersion} n'est pas prise en charge par {context.Protocol}."
            : context.Protocol != LisProtocolSpecs.AstmE1381 && context.InboundCommand is "S" or "P"
                ? $"La commande {context.InboundCommand} n'existe qu'en ASTM."
                : string.Empty;
        // An empty reason means the output is supported.
        return reason.Length == 0;
    }

    /// <summary>
    /// Without the flag, any version whose name contains "stat" (case-sensitive) is left out.
    /// </summary>
    public static IEnumerable<string> GetCachedCatalogVersions(bool includeStatCatalogues = false) =>
        ShippedSample.Versions.Select(v => v.Version).Where(v => includeStatCatalogues || !v.Contains("stat"));

    public static string ResolveSampleFilePath(string? path, string catalogVersion)
    {
        var custom = AppPaths.File($"catalogue-{catalogVersion}.json");
        // An explicit path wins even when it does not exist, and LoadSample then falls back to the
        // embedded catalogue.
        return path ?? (File.Exists(custom) ? custom : ShippedCataloguePath);
    }

    /// <summary>
    /// A missing file returns the shared embedded instance, not a fresh copy.
    /// </summary>
    public static SampleCatalog LoadSample(string path, string catalogVersion) =>
        File.Exists(path) ? Read(path) : ShippedSample;

    private static SampleCatalog Read(string? path)
    {
        // A null path means the embedded resource; any other path is opened from disk.
        using var stream = path is null
            ? typeof(ResultCatalogManager).Assembly.GetManifestResourceStream("JalriRel.Assets.Catalogues.catalogue.json")!
            : File.OpenRead(path);
        // A JSON null gives an empty catalogue rather than null.
        return JsonSerializer.Deserialize<SampleCatalog>(stream, JsonOptions) ?? new SampleCatalog();
    }
}
