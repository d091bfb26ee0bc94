/*
 * Lists the two protocols offered in settings. It checks a protocol and catalogue-version pair
 * against the shipped catalogue versions whose protocol list names that protocol.
 */
namespace JalriRel.Services;

/// <summary>Protocoles proposés dans les paramètres et versions de catalogue prises en charge par chacun.</summary>
public static class LisProtocolSpecs
{
    public const string AstmE1381 = "ASTM E1381";
    public const string Hl7V251 = "HL7 v2.5.1";

    public static IReadOnlyList<string> Supported { get; } = [AstmE1381, Hl7V251];

    /// <summary>
    /// Uses an exact, case-sensitive match against the protocol names in each version entry.
    /// </summary>
    public static IEnumerable<string> GetSupportedAssetVersions(string protocol) =>
        ResultCatalogManager.ShippedSample.Versions.Where(v => v.Protocols.Contains(protocol)).Select(v => v.Version);

    public static void EnsureCatalogSupportOrThrow(string protocol, string catalogVersion)
    {
        // Throws for an unknown protocol, and also for any version the shipped catalogue does not
        // list under that protocol.
        if (!Supported.Contains(protocol) || !GetSupportedAssetVersions(protocol).Contains(catalogVersion))
            throw new NotSupportedException($"Le catalogue « {catalogVersion} » n'est pas pris en charge par le protocole {protocol}.");
    }
}
