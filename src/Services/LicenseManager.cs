/*
 * Holds one licence state for the whole process and shares it with the UI and with the release
 * start-up check. LicenseManager validates the license.lic text once, when the class is first
 * used. Each install attempt validates the new text and writes it only when it is valid. The
 * attempt then replaces Current and raises LicenseStateChanged so listeners refresh.
 * LicenseUiStatus and SimulatorLicenseManager only read LicenseManager.Instance.Current, and
 * AppVersionInfo reports assembly and runtime versions.
 */
using JalriRel.Localization;
using MedProtocol.Licensing;
using NorveRel.Paths;

namespace JalriRel.Services;

/// <summary>
/// Licence installée sur ce poste (license.lic dans le dossier de configuration) et sa validation.
/// L'accès n'est ouvert que si le validateur accepte la licence ; aucun essai n'est accordé.
/// </summary>
public sealed class LicenseManager
{
    public static LicenseManager Instance { get; } = new();

    public static string LicensePath => AppPaths.File("license.lic");

    public event EventHandler? LicenseStateChanged;

    public LicenseValidationResult Current { get; private set; }

    private LicenseManager()
    {
        // A missing file reaches the validator as null, while TryInstallFromFile passes empty text
        // instead. No event is raised here, because no handler can be attached before the instance
        // exists.
        Current = LicenseValidator.Validate(File.Exists(LicensePath) ? File.ReadAllText(LicensePath) : null);
    }

    public bool HasValidAccess => Current.IsValid;
    public bool IsAccessBlocked => !HasValidAccess;
    public bool IsTrialActive => false;
    public TrialInfo? ActiveTrial => null;
    /// <summary>
    /// Only an expired licence gives an end date, taken from its payload. Any other status, or an
    /// expired result with no document, gives null.
    /// </summary>
    public DateTime? AccessEndedUtc =>
        Current.Status == LicenseValidationStatus.Expired ? Current.Document?.Payload.ValidUntilUtc : null;

    /// <summary>
    /// A path that does not exist is passed on as empty text rather than raising a file error.
    /// </summary>
    public LicenseValidationResult TryInstallFromFile(string path) =>
        Install(File.Exists(path) ? File.ReadAllText(path) : string.Empty);

    public LicenseValidationResult TryInstallPortable(string key) => Install(key);

    private LicenseValidationResult Install(string text)
    {
        var result = LicenseValidator.Validate(text);
        // An explicit install of empty text is reported as Invalid with the empty-licence message.
        // BannerMessage turns Missing into the no-licence text, so without this change it would
        // show that text instead.
        if (result.Status == LicenseValidationStatus.Missing)
            result = result with { Status = LicenseValidationStatus.Invalid, Message = Loc.T("App.License.Empty") };
        // Only a valid licence is written, so a failed attempt leaves any previous license.lic on
        // disk. Current still takes the failed result.
        if (result.IsValid)
        {
            // Creates the configuration folder before the write, because writing into a missing
            // folder throws.
            Directory.CreateDirectory(AppPaths.ConfigFolder);
            File.WriteAllText(LicensePath, text);
        }
        Current = result;
        // Raised on every attempt, valid or not, so the connection modal refreshes its banner and
        // the Connect state after each try.
        LicenseStateChanged?.Invoke(this, EventArgs.Empty);
        return result;
    }
}

/// <summary>Textes du bandeau de licence de la fenêtre d'accueil.</summary>
public static class LicenseUiStatus
{
    public static bool IsBlocked => LicenseManager.Instance.IsAccessBlocked;

    /// <summary>
    /// ActiveTrial is always null in LicenseManager, so this is always false.
    /// </summary>
    public static bool IsTrialWarning => LicenseManager.Instance.ActiveTrial is { DaysRemaining: <= 7 };

    public static string BannerTitle => IsBlocked
        ? Loc.T("License.Banner.Title.Blocked")
        : Loc.T("License.Banner.Title.Active");

    public static string BannerMessage
    {
        get
        {
            var current = LicenseManager.Instance.Current;
            // Falls back to the no-licence text when no licence file was found or when the
            // validator gave no message.
            return current.Status == LicenseValidationStatus.Missing || string.IsNullOrWhiteSpace(current.Message)
                ? Loc.T("App.License.None")
                : current.Message;
        }
    }
}

/// <summary>
/// Gives version strings read from this assembly and from the running runtime.
/// </summary>
public static class AppVersionInfo
{
    private static readonly System.Reflection.Assembly Assembly = typeof(AppVersionInfo).Assembly;

    public static string Version =>
        Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Falls back to Version when the file carries no file version.
    /// </summary>
    public static string FileVersion =>
        System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.Location).FileVersion ?? Version;

    public static string Runtime =>
        $"{System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription} ({System.Runtime.InteropServices.RuntimeInformation.OSDescription})";
}

/// <summary>Contrôle de licence d'une version Release, avant l'ouverture de la fenêtre.</summary>
public sealed class SimulatorLicenseManager : IDisposable
{
    public string? CurrentToken { get; private set; }

    /// <summary>
    /// Succeeds only when the current result is valid and carries a document. The document is then
    /// re-encoded as a portable string and kept in CurrentToken until Dispose clears it.
    /// </summary>
    public bool BootstrapAndValidate(string[] args)
    {
        var current = LicenseManager.Instance.Current;
        if (!current.IsValid || current.Document is null)
            return false;
        CurrentToken = LicenseCodec.ToPortableLicenseString(current.Document);
        return true;
    }

    public void Dispose() => CurrentToken = null;
}
