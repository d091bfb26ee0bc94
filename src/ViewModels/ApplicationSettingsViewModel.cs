/*
 * Backs an application settings screen with three sections (about, license and language), tracked
 * by SelectedSection with flags the view binds to. License text and banner flags are rebuilt from
 * the LicenseManager singleton by RefreshLicenseDisplay. That method runs at construction, when
 * the manager raises LicenseStateChanged, when the license section is opened, after each install
 * attempt and on culture changes. The file dialogs are not opened here: the view must assign
 * PickLicenseFilePathAsync and SaveActivationRequestPathAsync, otherwise the browse and export
 * commands only set a status message.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MedProtocol.Licensing;
using JalriRel.Localization;
using JalriRel.Services;

namespace JalriRel.ViewModels;

public partial class ApplicationSettingsViewModel : ViewModelBase
{
    public string ProductName => "NorveRel";

    public string ApplicationVersion => AppVersionInfo.Version;

    public string FileVersion => AppVersionInfo.FileVersion;

    public string RuntimeDescription => AppVersionInfo.Runtime;

    public string InstallId => InstallIdStore.GetOrCreate();

    public string MachineFingerprintValue => MachineFingerprint.Compute();

    public string QuoteEmailAddress => "contact@vendor.example";

    /// <summary>
    /// Set by the view. It should return null or a blank string when the user cancels, and the
    /// browse command then does nothing.
    /// </summary>
    public Func<Task<string?>>? PickLicenseFilePathAsync { get; set; }

    public Func<Task<string?>>? SaveActivationRequestPathAsync { get; set; }

    public ObservableCollection<LanguageOption> AvailableLanguages { get; } =
    [
        new("fr-FR", "Lang.Native.fr"),
        new("en-US", "Lang.Native.en"),
        new("de-DE", "Lang.Native.de"),
        new("es-ES", "Lang.Native.es"),
        new("it-IT", "Lang.Native.it"),
        new("pt-PT", "Lang.Native.pt"),
        new("nl-NL", "Lang.Native.nl"),
        new("pl-PL", "Lang.Native.pl"),
    ];

    /// <summary>
    /// Chosen in the constructor from the current culture. ApplyLanguage only changes the culture
    /// when that command runs, not when this property changes.
    /// </summary>
    [ObservableProperty]
    private LanguageOption? _selectedLanguage;

    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _licenseStatus = string.Empty;

    /// <summary>
    /// Each of the three license flags notifies all three banner properties, because every banner
    /// reads more than one flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLicenseOkBanner))]
    [NotifyPropertyChangedFor(nameof(ShowLicenseWarnBanner))]
    [NotifyPropertyChangedFor(nameof(ShowLicenseBlockedBanner))]
    private bool _isLicenseOk;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLicenseOkBanner))]
    [NotifyPropertyChangedFor(nameof(ShowLicenseWarnBanner))]
    [NotifyPropertyChangedFor(nameof(ShowLicenseBlockedBanner))]
    private bool _isLicenseTrialWarning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLicenseOkBanner))]
    [NotifyPropertyChangedFor(nameof(ShowLicenseWarnBanner))]
    [NotifyPropertyChangedFor(nameof(ShowLicenseBlockedBanner))]
    private bool _isLicenseBlocked;

    /// <summary>
    /// The OK and warning banners split IsLicenseOk on the trial flag, so at most one of them
    /// shows. For example, ok=true with warning=true shows only the warning banner. The blocked
    /// banner is independent of both.
    /// </summary>
    public bool ShowLicenseOkBanner => IsLicenseOk && !IsLicenseTrialWarning;

    public bool ShowLicenseWarnBanner => IsLicenseOk && IsLicenseTrialWarning;

    public bool ShowLicenseBlockedBanner => IsLicenseBlocked;

    [ObservableProperty]
    private string _licenseBannerTitle = string.Empty;

    [ObservableProperty]
    private string _activationOrganization = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowStatusPanel))]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAboutSection))]
    [NotifyPropertyChangedFor(nameof(IsLicenseSection))]
    [NotifyPropertyChangedFor(nameof(IsLanguageSection))]
    [NotifyPropertyChangedFor(nameof(ShowLanguagePanel))]
    [NotifyPropertyChangedFor(nameof(SectionTitle))]
    [NotifyPropertyChangedFor(nameof(ShowStatusPanel))]
    private ApplicationSettingsSection _selectedSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLanguagePanel))]
    private bool _embedLanguageWithAbout;

    /// <summary>
    /// RefreshLocalizedStrings already calls RefreshLicenseDisplay, so the license display is
    /// computed before the event is hooked and once more after it.
    /// </summary>
    public ApplicationSettingsViewModel()
    {
        RefreshLocalizedStrings();
        var culture = LocalizationService.Instance.Culture;
        // Codes are normalized before being compared with the active culture. If nothing matches,
        // the first entry is used.
        SelectedLanguage = AvailableLanguages.FirstOrDefault(l =>
                               LocalizationService.NormalizeCulture(l.Code) == culture)
                           ?? AvailableLanguages[0];
        LicenseManager.Instance.LicenseStateChanged += OnLicenseStateChanged;
        RefreshLicenseDisplay();
    }

    private void OnLicenseStateChanged(object? sender, EventArgs e) => RefreshLicenseDisplay();

    /// <summary>
    /// Sets the banner flags and title first, then picks the status text by the first matching
    /// case: a valid license with a payload, then an active trial, then an expired trial, then an
    /// expired license, then a missing license. Otherwise it falls back to the validation message,
    /// or to the no-license text when that message is blank.
    /// </summary>
    public void RefreshLicenseDisplay()
    {
        var manager = LicenseManager.Instance;
        var validation = manager.Current;
        IsLicenseOk = manager.HasValidAccess;
        IsLicenseBlocked = manager.IsAccessBlocked;
        IsLicenseTrialWarning = LicenseUiStatus.IsTrialWarning;
        // A blocked state takes the title from LicenseUiStatus, and that takes precedence over the
        // trial-warning and active titles.
        LicenseBannerTitle = IsLicenseBlocked
            ? LicenseUiStatus.BannerTitle
            : IsLicenseTrialWarning
                ? Loc.T("License.Banner.Title.TrialEnding")
                : Loc.T("License.Banner.Title.Active");

        if (validation.IsValid && validation.Document?.Payload is { } payload)
        {
            LicenseStatus = Loc.F("App.License.Valid", payload.Organization, payload.Edition.ToString(),
                payload.ValidUntilUtc.ToString("yyyy-MM-dd"));
            return;
        }

        if (manager.IsTrialActive && manager.ActiveTrial is { } trial)
        {
            LicenseStatus = Loc.F("App.License.Trial", trial.DaysRemaining, trial.EndsUtc.ToString("yyyy-MM-dd"));
            return;
        }

        if (validation.Status == LicenseValidationStatus.TrialExpired)
        {
            // Shows the end date when the manager has one. Otherwise it shows the generic
            // expired-trial text.
            LicenseStatus = manager.AccessEndedUtc is { } trialEnd
                ? Loc.F("App.License.TrialExpiredOn", trialEnd.ToString("yyyy-MM-dd"))
                : Loc.T("App.License.TrialExpired");
            return;
        }

        if (validation.Status == LicenseValidationStatus.Expired)
        {
            LicenseStatus = manager.AccessEndedUtc is { } licenseEnd
                ? Loc.F("App.License.ExpiredOn", licenseEnd.ToString("yyyy-MM-dd"))
                : Loc.T("App.License.Expired");
            return;
        }

        if (validation.Status == LicenseValidationStatus.Missing)
        {
            LicenseStatus = Loc.T("App.License.None");
            return;
        }

        LicenseStatus = string.IsNullOrWhiteSpace(validation.Message)
            ? Loc.T("App.License.None")
            : validation.Message ?? Loc.T("App.License.None");
    }

    /// <summary>
    /// The status message is cleared on each navigation so it does not carry over from one section
    /// to another. Opening the license section re-reads the license state.
    /// </summary>
    public void NavigateTo(ApplicationSettingsSection section)
    {
        SelectedSection = section;
        StatusMessage = string.Empty;
        if (section == ApplicationSettingsSection.License)
            RefreshLicenseDisplay();
    }

    public bool IsAboutSection => SelectedSection == ApplicationSettingsSection.About;

    public bool IsLicenseSection => SelectedSection == ApplicationSettingsSection.License;

    public bool IsLanguageSection => SelectedSection == ApplicationSettingsSection.Language;

    /// <summary>
    /// The language panel also appears inside the about section when EmbedLanguageWithAbout is set.
    /// </summary>
    public bool ShowLanguagePanel => IsLanguageSection || (EmbedLanguageWithAbout && IsAboutSection);

    public string SectionTitle => SelectedSection switch
    {
        ApplicationSettingsSection.About => Loc.T("App.Section.About"),
        ApplicationSettingsSection.License => Loc.T("App.Section.License"),
        ApplicationSettingsSection.Language => Loc.T("App.Section.Language"),
        _ => string.Empty
    };

    public bool ShowStatusPanel => !string.IsNullOrWhiteSpace(StatusMessage);

    [RelayCommand]
    private async Task BrowseLicenseFileAsync()
    {
        // Without a picker, the command reports the problem instead of throwing.
        if (PickLicenseFilePathAsync == null)
        {
            StatusMessage = Loc.T("App.License.NoFilePicker");
            return;
        }

        var path = await PickLicenseFilePathAsync();
        if (string.IsNullOrWhiteSpace(path))
            return;

        var result = LicenseManager.Instance.TryInstallFromFile(path);
        if (result.IsValid)
        {
            // After a successful file install, the key box is filled with the license's portable
            // string form, so the box shows the installed license.
            LicenseKey = LicenseCodec.ToPortableLicenseString(result.Document!);
            StatusMessage = Loc.T("App.License.Applied");
        }
        else
        {
            // A failed result is expected to carry a message, and it is shown as is.
            StatusMessage = result.Message!;
        }

        RefreshLicenseDisplay();
    }

    [RelayCommand]
    private void ApplyLicense()
    {
        if (string.IsNullOrWhiteSpace(LicenseKey))
        {
            StatusMessage = Loc.T("App.License.Empty");
            return;
        }

        // Trimmed text that ends in ".lic" and names an existing file is installed as a file. Any
        // other text, including a ".lic" name with no file behind it, is treated as a portable
        // license string.
        var trimmed = LicenseKey.Trim();
        var result = trimmed.EndsWith(".lic", StringComparison.OrdinalIgnoreCase)
                     && File.Exists(trimmed)
            ? LicenseManager.Instance.TryInstallFromFile(trimmed)
            : LicenseManager.Instance.TryInstallPortable(trimmed);
        StatusMessage = result.IsValid
            ? Loc.T("App.License.Applied")
            : result.Message!;
        RefreshLicenseDisplay();
    }

    [RelayCommand]
    private async Task ExportActivationRequestAsync()
    {
        // The organization is checked before the save dialog opens, so the user is not asked for a
        // path that would then go unused.
        if (string.IsNullOrWhiteSpace(ActivationOrganization))
        {
            StatusMessage = Loc.T("App.License.OrganizationRequired");
            return;
        }

        if (SaveActivationRequestPathAsync == null)
        {
            StatusMessage = Loc.T("App.License.NoFilePicker");
            return;
        }

        var path = await SaveActivationRequestPathAsync();
        if (string.IsNullOrWhiteSpace(path))
            return;

        var request = LicenseValidator.CreateActivationRequest(ActivationOrganization, AppVersionInfo.Version);
        LicenseCodec.SaveActivationRequest(request, path);
        StatusMessage = Loc.T("App.License.RequestExported");
    }

    [RelayCommand]
    private void OpenQuoteEmail()
    {
        // Blank or whitespace-only organization text counts as empty, so the subject omits the
        // parenthesized organization and the body uses a placeholder.
        var org = string.IsNullOrWhiteSpace(ActivationOrganization)
            ? string.Empty
            : ActivationOrganization.Trim();
        // Subject and body are percent-encoded so that spaces, line breaks, "&" or "?" in the
        // organization cannot break the mailto query.
        var subject = Uri.EscapeDataString(
            string.IsNullOrEmpty(org)
                ? "NorveRel — Demande de devis licence"
                : $"NorveRel — Demande de devis licence ({org})");
        var body = Uri.EscapeDataString(
            $"Bonjour,\n\nJe souhaite obtenir un devis pour une licence NorveRel.\n\nOrganisation : {(string.IsNullOrEmpty(org) ? "…" : org)}\nIdentifiant d'installation : {InstallId}\nEmpreinte machine : {MachineFingerprintValue}\nVersion : {ApplicationVersion}\n\nMerci de me recontacter.\n");
        try
        {
            // UseShellExecute lets the OS hand the mailto URI to the default mail handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = $"mailto:{QuoteEmailAddress}?subject={subject}&body={body}",
                UseShellExecute = true
            });
            StatusMessage = Loc.T("App.License.Quote.MailOpened");
        }
        catch
        {
            // Any failure to start a mail handler is caught, and the address is shown so the user
            // can write manually.
            StatusMessage = Loc.F("App.License.Quote.MailFailed", QuoteEmailAddress);
        }
    }

    [RelayCommand]
    private void ApplyLanguage()
    {
        // Nothing is applied while no language is selected.
        if (SelectedLanguage == null) return;
        LocalizationService.Instance.SetCulture(SelectedLanguage.Code, true);
        StatusMessage = Loc.T("App.Language.Applied");
    }

    protected override void OnCultureChanged()
    {
        RefreshLocalizedStrings();
    }

    /// <summary>
    /// Re-runs every piece of text that comes from localized resources: the license status and
    /// title, the section title and each language option's label.
    /// </summary>
    private void RefreshLocalizedStrings()
    {
        RefreshLicenseDisplay();
        OnPropertyChanged(nameof(SectionTitle));
        foreach (var option in AvailableLanguages)
            option.NotifyLabelChanged();
    }
}
