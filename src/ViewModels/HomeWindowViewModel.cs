/*
 * View model for the home window shell: it tracks the selected sidebar section, derives the header
 * text and section flags from it, and mirrors license state and the open session count from global
 * services. The constructor builds one parameters VM and one configuration VM over the same
 * connection manager and stores, with LaunchSessionAsync as the connect delegate. Events from
 * LicenseManager, SessionWindowService and LocalizationService are subscribed in the constructor,
 * run on the UI thread through Dispatcher posts, and removed only by Dispose. The License and
 * About commands set up the lazily created settings VM before switching section.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Localization;
using JalriRel.Models;
using JalriRel.Services;

namespace JalriRel.ViewModels;

/// <summary>
/// Internal sections of <c>HomeWindow</c>.
/// </summary>
public enum HomeSection
{
    /// <summary>Master-detail launcher.</summary>
    Home,

    /// <summary>Embedded <c>ApplicationSettingsWindow</c> showing the License tab.</summary>
    License,

    /// <summary>Help section.</summary>
    Help,

    /// <summary>Embedded <c>ApplicationSettingsWindow</c> showing About/Language.</summary>
    About
}

/// <summary>
/// Shell of <c>HomeWindow</c>: sidebar nav (Home/License/Help/About) and a content area
/// that swaps between <c>HomeContent</c> and the embedded <c>ApplicationSettingsWindow</c>.
/// </summary>
/// <remarks>
/// Owns a <see cref="ParametersViewModel"/> and a <see cref="ConfigurationViewModel"/>
/// shared between <c>HomeContent</c> and the Configuration modal opened from it,
/// so connection / flag / catalog edits performed in the modal are observable from the
/// master list immediately.
/// </remarks>
public partial class HomeWindowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// These three instances are owned here and handed to both ParamsVm and ConfigVm, so both child
    /// view models work on the same connection manager, flag store and catalog store.
    /// </summary>
    private readonly ConnectionManager _launcherConnectionManager = new();
    private readonly Hl70078FlagsStore _flagsStore = new();
    private readonly EncodedResultCatalogStore _encodedStore = new();

    /// <summary>
    /// The flags and header strings are computed properties with no backing fields, so each one is
    /// listed here to be re-notified whenever the section changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHomeSection))]
    [NotifyPropertyChangedFor(nameof(IsLicenseSection))]
    [NotifyPropertyChangedFor(nameof(IsHelpSection))]
    [NotifyPropertyChangedFor(nameof(IsAboutSection))]
    [NotifyPropertyChangedFor(nameof(IsAppSettingsEmbedded))]
    [NotifyPropertyChangedFor(nameof(HeaderTitle))]
    [NotifyPropertyChangedFor(nameof(HeaderSubtitle))]
    private HomeSection _selectedSection = HomeSection.Home;

    [ObservableProperty]
    private bool _showLicenseBlockedBanner;

    /// <summary>
    /// SessionsFooterLabel is derived from this count, so it is re-notified along with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SessionsFooterLabel))]
    private int _openSessionCount;

    /// <summary>
    /// Stored rather than computed; RefreshSessionCount sets it right after OpenSessionCount so the
    /// two stay consistent.
    /// </summary>
    [ObservableProperty]
    private bool _hasOpenSessions;

    private ApplicationSettingsViewModel? _appSettingsVm;

    /// <summary>
    /// Embeds <c>ApplicationSettingsWindow</c> via its child VM. Lazy + cached so
    /// switching back and forth between License / About preserves user state.
    /// </summary>
    public ApplicationSettingsViewModel AppSettingsVm =>
        _appSettingsVm ??= new ApplicationSettingsViewModel();

    /// <summary>
    /// Catalogs + flags pair shared between <c>HomeContent</c> (master list) and
    /// the Configuration modal (edit flow). Created at construction time.
    /// </summary>
    public ParametersViewModel ParamsVm { get; }

    /// <summary>Configuration modal VM.</summary>
    public ConfigurationViewModel ConfigVm { get; }

    /// <summary>
    /// Single shared <see cref="LogsViewModel"/> for the launcher.
    /// </summary>
    public LogsViewModel LogsVm { get; } = new LogsViewModel();

    /// <summary>
    /// Session tabs (same source as each session window's <c>TabControl</c>).
    /// </summary>
    public ObservableCollection<SessionTabItem> SessionTabs => SessionWindowService.OpenSessionTabs;

    public string SidebarVersionLabel =>
        Loc.F("App.SidebarVersion", AppVersionInfo.Version);

    public bool IsHomeSection => SelectedSection == HomeSection.Home;
    public bool IsLicenseSection => SelectedSection == HomeSection.License;
    public bool IsHelpSection => SelectedSection == HomeSection.Help;
    public bool IsAboutSection => SelectedSection == HomeSection.About;
    /// <summary>
    /// Both License and About show the embedded settings view; Home and Help do not.
    /// </summary>
    public bool IsAppSettingsEmbedded => IsLicenseSection || IsAboutSection;

    /// <summary>
    /// The default arm only covers enum values outside the four declared sections, falling back to
    /// the application title.
    /// </summary>
    public string HeaderTitle => SelectedSection switch
    {
        HomeSection.Home => Loc.T("Home.Nav.Home"),
        HomeSection.License => Loc.T("Home.Nav.License"),
        HomeSection.Help => Loc.T("Home.Nav.Help"),
        HomeSection.About => Loc.T("Home.Nav.About"),
        _ => Loc.T("App.Title")
    };

    public string HeaderSubtitle => SelectedSection switch
    {
        HomeSection.Home => Loc.T("Home.Header.Subtitle"),
        HomeSection.License => Loc.T("Home.Header.LicenseSubtitle"),
        HomeSection.Help => Loc.T("Home.Header.HelpSubtitle"),
        HomeSection.About => Loc.T("Home.Header.AboutSubtitle"),
        _ => string.Empty
    };

    [ObservableProperty]
    private string _licenseBlockedTitle = string.Empty;

    [ObservableProperty]
    private string _licenseBlockedMessage = string.Empty;

    /// <summary>
    /// Sidebar footer: session count from <c>Home.Footer.*</c> locales.
    /// </summary>
    public string SessionsFooterLabel =>
        OpenSessionCount > 0
            ? Loc.F("Home.Footer.OpenSessions", OpenSessionCount)
            : Loc.T("Home.Footer.NoSessions");

    /// <summary>
    /// ParamsVm is created first because ConfigVm takes it as an argument.
    /// </summary>
    public HomeWindowViewModel()
    {
        ParamsVm = new ParametersViewModel(_flagsStore, _encodedStore, _launcherConnectionManager, LogsVm, null);
        // The two empty lambdas supply callbacks that do nothing here; the license callback
        // switches to the embedded License section, and connecting is delegated to
        // LaunchSessionAsync.
        ConfigVm = new ConfigurationViewModel(
            _launcherConnectionManager,
            LogsVm,
            _ => { },
            () => { },
            ParamsVm,
            () => NavigateLicense(),
            lockServerSettings: true,
            firewallBlocked: false,
            connectDelegate: LaunchSessionAsync);

        // The event sources are static or singletons and hold a reference to this instance through
        // these handlers, so Dispose must remove them.
        LicenseManager.Instance.LicenseStateChanged += OnLicenseStateChanged;
        SessionWindowService.SessionCountChanged += OnSessionCountChanged;
        LocalizationService.Instance.CultureChanged += OnCultureChanged;

        // The events fire only on later changes, so the license banner and session count are
        // synced once here at startup.
        RefreshLicenseUi();
        RefreshSessionCount();
    }

    public void Dispose()
    {
        LicenseManager.Instance.LicenseStateChanged -= OnLicenseStateChanged;
        SessionWindowService.SessionCountChanged -= OnSessionCountChanged;
        LocalizationService.Instance.CultureChanged -= OnCultureChanged;
    }

    /// <summary>
    /// Navigation back to Home happens only after OpenAndConnectAsync completes; if it throws, the
    /// section stays unchanged.
    /// </summary>
    private async Task LaunchSessionAsync(ConnectionConfig config)
    {
        await SessionWindowService.OpenAndConnectAsync(config);
        NavigateTo(HomeSection.Home);
    }

    private void OnLicenseStateChanged(object? sender, EventArgs e)
    {
        // The handler may run on any thread, so the refresh is queued onto the UI thread before
        // touching bound properties.
        Dispatcher.UIThread.Post(RefreshLicenseUi);
    }

    private void OnSessionCountChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(RefreshSessionCount);
    }

    private void OnCultureChanged(object? sender, EventArgs e)
    {
        // The localized strings are computed on read, so only explicit change notifications make
        // the bindings fetch new text. If the settings view is embedded, NavigateTo is issued
        // again for the section currently shown.
        Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(SidebarVersionLabel));
            OnPropertyChanged(nameof(HeaderTitle));
            OnPropertyChanged(nameof(HeaderSubtitle));
            OnPropertyChanged(nameof(SessionsFooterLabel));
            RefreshLicenseUi();
            if (SelectedSection == HomeSection.License)
                AppSettingsVm.NavigateTo(ApplicationSettingsSection.License);
            else if (SelectedSection == HomeSection.About)
                AppSettingsVm.NavigateTo(ApplicationSettingsSection.About);
        });
    }

    private void RefreshLicenseUi()
    {
        ShowLicenseBlockedBanner = LicenseUiStatus.IsBlocked;
        LicenseBlockedTitle = LicenseUiStatus.BannerTitle;
        LicenseBlockedMessage = LicenseUiStatus.BannerMessage;
        // The Connect command's enabled state is queried again each time the license UI is
        // refreshed.
        ConfigVm.ConnectCommand.NotifyCanExecuteChanged();
    }

    private void RefreshSessionCount()
    {
        // With, say, 2 open sessions, the footer reads the OpenSessions text formatted with 2 and
        // HasOpenSessions becomes true; with 0 it shows the NoSessions text.
        OpenSessionCount = SessionWindowService.OpenSessionCount;
        HasOpenSessions = OpenSessionCount > 0;
    }

    [RelayCommand]
    private void NavigateHome() => NavigateTo(HomeSection.Home);

    [RelayCommand]
    private void NavigateLicense()
    {
        // The settings VM is set up before SelectedSection changes, so the embedded view appears
        // already showing the License tab without the language block.
        AppSettingsVm.EmbedLanguageWithAbout = false;
        AppSettingsVm.NavigateTo(ApplicationSettingsSection.License);
        NavigateTo(HomeSection.License);
    }

    [RelayCommand]
    private void NavigateHelp() => NavigateTo(HomeSection.Help);

    [RelayCommand]
    private void NavigateAbout()
    {
        // About turns the embedded language settings on, which License turns off, so each entry
        // point sets the flag itself.
        AppSettingsVm.EmbedLanguageWithAbout = true;
        AppSettingsVm.NavigateTo(ApplicationSettingsSection.About);
        NavigateTo(HomeSection.About);
    }

    private void NavigateTo(HomeSection section)
    {
        // The generated setter raises notifications only when the value differs, so selecting the
        // current section again updates nothing.
        SelectedSection = section;
    }

    /// <summary>
    /// The banner reuses the sidebar License path, including the settings VM setup.
    /// </summary>
    [RelayCommand]
    private void OpenLicenseFromBanner() => NavigateLicense();
}
