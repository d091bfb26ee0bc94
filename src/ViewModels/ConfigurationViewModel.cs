/*
 * Backs the connection setup modal. Its Selected properties map option lists onto one
 * ConnectionConfig working copy, and Connect hands a clone to the caller's delegate. On success it
 * clears the status, runs the connected callback and asks to close. On failure the message goes to
 * the status line, the log and an error toast. Connect is enabled only with a valid licence and
 * while no attempt is running. Licence changes are posted to the UI thread to refresh the banner
 * and the command.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Models;
using JalriRel.Services;

namespace JalriRel.ViewModels;

/// <summary>
/// Modale de configuration de la connexion : rôle, lien TCP, protocole, identités HL7, options ASTM
/// et paramètres ; Connecter ouvre une session par le délégué reçu.
/// </summary>
public partial class ConfigurationViewModel : ViewModelBase
{
    private readonly LogsViewModel _logs;
    private readonly Action<string> _statusChanged;
    private readonly Action _connected;
    private readonly Action _navigateLicense;
    private readonly bool _lockServerSettings;
    /// <summary>
    /// The delegate reports failure by throwing, because normal completion is taken as a successful
    /// connection.
    /// </summary>
    private readonly Func<ConnectionConfig, Task> _connectDelegate;

    /// <summary>
    /// A change to IsBusy re-evaluates CanConnect, so Connect is disabled while an attempt runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = string.Empty;

    public ConfigurationViewModel(
        ConnectionManager connectionManager,
        LogsViewModel logs,
        Action<string> statusChanged,
        Action connected,
        ParametersViewModel parameters,
        Action navigateLicense,
        bool lockServerSettings,
        bool firewallBlocked,
        Func<ConnectionConfig, Task> connectDelegate)
    {
        _logs = logs;
        _statusChanged = statusChanged;
        _connected = connected;
        // Also published to SessionWindowService, so sessions opened later read these same
        // parameters.
        Parameters = SessionWindowService.Parameters = parameters;
        _navigateLicense = navigateLicense;
        _lockServerSettings = lockServerSettings;
        FirewallBlocked = firewallBlocked;
        _connectDelegate = connectDelegate;
        // Runs on the UI thread whichever thread raised the event. It refreshes the three banner
        // properties and whether Connect can run.
        LicenseManager.Instance.LicenseStateChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            Notify(nameof(ShowLicenseBanner), nameof(LicenseBannerTitle), nameof(LicenseBannerMessage));
            ConnectCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>Demandée après une connexion réussie ou le passage à la page Licence.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Copie de travail éditée par la modale ; Connecter en envoie un clone.</summary>
    public ConnectionConfig Config { get; } = new();
    public ParametersViewModel Parameters { get; }
    public bool FirewallBlocked { get; }

    public ConnectionRoleOption[] Roles { get; } =
    [
        new(ConnectionMode.LIS, "Config.Role.Lis"),
        new(ConnectionMode.Automate, "Config.Role.Automate")
    ];
    public TcpModeOption[] TcpModes { get; } =
    [
        new(TcpConnectionMode.TcpAcceptHost, "Config.Tcp.Accept"),
        new(TcpConnectionMode.TcpConnect, "Config.Tcp.Connect")
    ];
    public LabProtocolOption[] Protocols { get; } =
    [
        new(LabProtocol.Hl7V251, "Config.Protocol.Hl7"),
        new(LabProtocol.AstmE1381Lis01A2, "Config.Protocol.Astm")
    ];
    public WorklistDeliveryOption[] Deliveries { get; } =
    [
        new(WorklistDeliveryMode.QueryResponse, "Config.Delivery.Query"),
        new(WorklistDeliveryMode.UnsolicitedOmlUpload, "Config.Delivery.Upload"),
        new(WorklistDeliveryMode.UnsolicitedOmlDownload, "Config.Delivery.Download")
    ];
    /// <summary>
    /// Labels here are fixed text, unlike the localised lists, and only Code is written to Config.
    /// </summary>
    public RcpPriorityOption[] RcpPriorities { get; } =
    [
        new("I", "I — Immédiate", "Réponse attendue tout de suite"),
        new("D", "D — Différée", "Réponse envoyée plus tard")
    ];
    public RcpModalityOption[] RcpModalities { get; } =
    [
        new("R", "R", "R — Temps réel", "Une réponse par requête"),
        new("T", "T", "T — Bolus", "Série de réponses"),
        new("B", "B", "B — Lot", "Réponses groupées")
    ];
    /// <summary>
    /// A single profile, so the ASTM profile choice always has one entry.
    /// </summary>
    public AstmProfileOption[] AstmProfiles { get; } = [new(AstmVendorProfile.Generic, "Générique")];
    public AstmTestIdFormatOption[] AstmTestIdFormats { get; } =
    [
        new(AstmTestIdFormat.UniversalTestIdComponent4, "^^^CODE (composant 4)"),
        new(AstmTestIdFormat.PlainCode, "CODE seul")
    ];

    public ConnectionRoleOption SelectedRole
    {
        // First throws if Config holds a mode absent from Roles. A null from the view is ignored
        // rather than written.
        get => Roles.First(o => o.Mode == Config.Mode);
        set { if (value != null) Config.Mode = value.Mode; }
    }

    public TcpModeOption SelectedTcpMode
    {
        get => TcpModes.First(o => o.Mode == Config.TcpMode);
        set
        {
            if (value == null) return;
            Config.TcpMode = value.Mode;
            // Host editability depends on the TCP mode, so it is announced again here.
            OnPropertyChanged(nameof(IsHostEditable));
        }
    }

    public LabProtocolOption SelectedProtocol
    {
        get => Protocols.First(o => o.Protocol == Config.LabProtocol);
        set
        {
            if (value == null) return;
            Config.LabProtocol = value.Protocol;
            // IsHl7 and IsAstm are computed from the protocol, so both are announced when it
            // changes.
            OnPropertyChanged(nameof(IsHl7));
            OnPropertyChanged(nameof(IsAstm));
        }
    }

    public WorklistDeliveryOption SelectedDelivery
    {
        get => Deliveries.First(o => o.Mode == Config.WorklistDeliveryMode);
        set { if (value != null) Config.WorklistDeliveryMode = value.Mode; }
    }

    public RcpPriorityOption? SelectedRcpPriority
    {
        // Uses FirstOrDefault, so a code not in the list shows no selection instead of throwing.
        get => RcpPriorities.FirstOrDefault(o => o.Code == Config.RcpPriority);
        set { if (value != null) Config.RcpPriority = value.Code; }
    }

    public RcpModalityOption? SelectedRcpModality
    {
        get => RcpModalities.FirstOrDefault(o => o.Value == Config.RcpResponseModality);
        set { if (value != null) Config.RcpResponseModality = value.Value; }
    }

    public AstmProfileOption SelectedAstmProfile
    {
        get => AstmProfiles.First(o => o.Profile == Config.AstmVendorProfile);
        set { if (value != null) Config.AstmVendorProfile = value.Profile; }
    }

    public AstmTestIdFormatOption SelectedAstmTestIdFormat
    {
        get => AstmTestIdFormats.First(o => o.Format == Config.AstmTestIdFormat);
        set { if (value != null) Config.AstmTestIdFormat = value.Format; }
    }

    public bool IsHl7 => Config.LabProtocol == LabProtocol.Hl7V251;
    /// <summary>
    /// Any protocol other than HL7 v2.5.1 counts as ASTM.
    /// </summary>
    public bool IsAstm => !IsHl7;

    /// <summary>En écoute, l'adresse est verrouillée quand le lanceur le demande.</summary>
    public bool IsHostEditable => !(_lockServerSettings && Config.TcpMode == TcpConnectionMode.TcpAcceptHost);

    /// <summary>
    /// Shown whenever access is not valid, which includes a missing, invalid or expired licence.
    /// </summary>
    public bool ShowLicenseBanner => !LicenseManager.Instance.HasValidAccess;
    public string LicenseBannerTitle => LicenseUiStatus.BannerTitle;
    public string LicenseBannerMessage => LicenseUiStatus.BannerMessage;

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        IsBusy = true;
        SetStatus($"Connexion à {Config.Host}:{Config.Port}…");
        try
        {
            await _connectDelegate(Config.Clone());
            SetStatus(string.Empty);
            // The callbacks run only after the delegate completes without throwing, so a failed
            // attempt leaves the modal open.
            _connected();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // The exception message goes to the status line, which statusChanged also forwards, to
            // the log as an Error, and to a toast titled Connexion.
            SetStatus(ex.Message);
            _logs.AppendLog(new LogEntry { Level = LogLevel.Error, Message = ex.Message });
            ToastNotificationManager.Error("Connexion", ex.Message);
        }
        finally
        {
            // Reset in finally so Connect becomes available again after both success and failure,
            // provided the licence is still valid.
            IsBusy = false;
        }
    }

    private bool CanConnect() => LicenseManager.Instance.HasValidAccess && !IsBusy;

    [RelayCommand]
    private void OpenLicense()
    {
        // Navigates first, then asks the modal to close.
        _navigateLicense();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void SetStatus(string text)
    {
        StatusText = text;
        _statusChanged(text);
    }

    protected override void OnCultureChanged()
    {
        // Only the four localised option lists are relabelled, because the RCP and ASTM options
        // are built with fixed text.
        foreach (var o in Roles.Cast<LocalizedComboOption>().Concat(TcpModes).Concat(Protocols).Concat(Deliveries))
            o.RefreshLabel();
        // The banner texts are looked up in the current language when read, so they are announced
        // again to pick up the change.
        Notify(nameof(LicenseBannerTitle), nameof(LicenseBannerMessage));
    }
}
