// Stand-in for the maker's licensing library (namespace MedProtocol.Licensing), which cannot be had.
// The install id, the machine fingerprint and the activation request are real; validation refuses every
// licence, because the maker's signing key is not available to verify one.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MedProtocol.Licensing;

public enum LicenseValidationStatus { Valid, Missing, Invalid, Expired, TrialExpired }

public enum LicenseEdition { Standard, Professional }

public sealed record LicensePayload(string Organization, LicenseEdition Edition, DateTime ValidUntilUtc);

public sealed record LicenseDocument(LicensePayload Payload, string Signature);

public sealed record LicenseValidationResult(LicenseValidationStatus Status, string? Message, LicenseDocument? Document = null)
{
    public bool IsValid => Status == LicenseValidationStatus.Valid;
}

public sealed record TrialInfo(int DaysRemaining, DateTime EndsUtc);

public sealed record ActivationRequest(string Organization, string ProductVersion, string InstallId,
    string MachineFingerprint, DateTime CreatedUtc);

public static class InstallIdStore
{
    private static string PathOf => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalriRel", "install-id");

    /// <summary>Identifiant d'installation, créé au premier appel puis relu.</summary>
    public static string GetOrCreate()
    {
        try
        {
            if (File.Exists(PathOf))
                return File.ReadAllText(PathOf).Trim();
            var id = Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            File.WriteAllText(PathOf, id);
            return id;
        }
        catch (IOException)
        {
            return "indisponible";
        }
    }
}

public static class MachineFingerprint
{
    /// <summary>Empreinte stable du poste : SHA-256 du nom, du système, de l'architecture et du nombre de cœurs.</summary>
    public static string Compute()
    {
        var source = string.Join("|", Environment.MachineName, Environment.OSVersion.Platform,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture, Environment.ProcessorCount);
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }
}

public static class LicenseCodec
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string ToPortableLicenseString(LicenseDocument document) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(document)));

    public static void SaveActivationRequest(ActivationRequest request, string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(request, Json));
}

public static class LicenseValidator
{
    public const string RefusalMessage =
        "Licence refusée : ce poste utilise le validateur de remplacement, qui ne peut vérifier aucune signature.";

    public static ActivationRequest CreateActivationRequest(string organization, string version) =>
        new(organization.Trim(), version, InstallIdStore.GetOrCreate(), MachineFingerprint.Compute(), DateTime.UtcNow);

    /// <summary>Valide le texte d'une licence ; le remplaçant refuse tout, une licence absente est signalée comme telle.</summary>
    public static LicenseValidationResult Validate(string? licenseText) =>
        string.IsNullOrWhiteSpace(licenseText)
            ? new LicenseValidationResult(LicenseValidationStatus.Missing, null)
            : new LicenseValidationResult(LicenseValidationStatus.Invalid, RefusalMessage);
}
