/*
 * Ties one open connection to the state shown in its tab. The constructor gives incoming messages
 * to the LIS peer or to the automate peer, depending on the configured mode. It also subscribes to
 * the connection's log, exchange and state events. Exchange and state events are posted to the
 * Avalonia UI thread, and OnUi lets the peers run collection updates there from other threads.
 * WorklistGroups is derived from ServerWorklist and rebuilt whenever that collection changes.
 * Manual entry is activated on the first connect, and Dispose deactivates it, detaches exchange
 * rows and disposes the connection.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Automates;
using JalriRel.Lis;
using JalriRel.Models;
using JalriRel.Services;
using JalriRel.Views;

namespace JalriRel.ViewModels;

/// <summary>
/// Une session ouverte (un onglet de la fenêtre des sessions) : le lien, ses échanges et journaux,
/// la worklist, les résultats, les scénarios et la saisie manuelle ; le pair simulé répond selon le rôle.
/// </summary>
public partial class SessionViewModel : ViewModelBase, IDisposable
{
    private readonly LisPeer _lis;
    private readonly AutomatePeer _automate;
    /// <summary>
    /// Makes Manual.Activate run only once, even when the link drops and comes back, and lets
    /// Dispose deactivate only what was activated.
    /// </summary>
    private bool _manualActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText), nameof(StatusColor))]
    private bool _isConnected;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenGroupDetailCommand))]
    private WorklistGroup? _selectedGroup;

    public SessionViewModel(ConnectionConfig config, ConnectionManager connection)
    {
        Config = config;
        Connection = connection;
        Manual = new ManualEntryViewModel(connection);
        // Both peers are built, but only the one matching IsLis receives incoming messages; the
        // public methods below still call either peer directly for outgoing traffic.
        _lis = new LisPeer(this);
        _automate = new AutomatePeer(this);
        connection.IncomingMessageHandler = IsLis ? _lis.HandleAsync : _automate.HandleAsync;
        connection.LogProduced += OnLogProduced;
        connection.ExchangeRecorded += OnExchangeRecorded;
        connection.StateChanged += OnStateChanged;
        // Every add, remove or reset in ServerWorklist rebuilds the groups in full.
        ServerWorklist.CollectionChanged += (_, _) => RefreshWorklistGroups();
        Scenarios = new ScenariosViewModel(this);
    }

    public ConnectionConfig Config { get; }
    public ConnectionManager Connection { get; }
    public LogsViewModel Logs { get; } = new();
    public ScenariosViewModel Scenarios { get; }
    public ManualEntryViewModel Manual { get; }
    public ObservableCollection<WorklistEntry> ServerWorklist { get; } = new();
    public ObservableCollection<ReceivedResult> Results { get; } = new();
    /// <summary>Points des résultats de contrôle qualité reçus, numérotés par série (test, échantillon).</summary>
    public ObservableCollection<QcChartPoint> QcPoints { get; } = new();
    public ObservableCollection<ExchangeEntryViewModel> Exchanges { get; } = new();
    public ObservableCollection<WorklistGroup> WorklistGroups { get; } = new();

    public bool IsLis => Config.Mode == ConnectionMode.LIS;
    public bool IsAstm => Config.LabProtocol == LabProtocol.AstmE1381Lis01A2;

    /// <summary>
    /// When disconnected, an accept-host link reports that it is waiting on its own host and port;
    /// every other mode reads Déconnecté.
    /// </summary>
    public string StatusText => IsConnected
        ? $"Connecté — {Config.Host}:{Config.Port}"
        : Config.TcpMode == TcpConnectionMode.TcpAcceptHost
            ? $"En attente du pair sur {Config.Host}:{Config.Port}"
            : "Déconnecté";

    public string StatusColor => IsConnected ? "#10B981" : "#9CA3AF";

    private void OnLogProduced(object? sender, LogEntry e) => Logs.AppendLog(e);

    /// <summary>
    /// The row is created and added on the UI thread, so the bound list is only changed there.
    /// </summary>
    private void OnExchangeRecorded(object? sender, ExchangeEntry e) =>
        Dispatcher.UIThread.Post(() => Exchanges.Add(new ExchangeEntryViewModel(e, IsAstm)));

    private void OnStateChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        IsConnected = Connection.IsActive;
        // Activation happens on the first transition to connected only; later reconnects leave
        // Manual as it is.
        if (IsConnected && !_manualActive)
        {
            _manualActive = true;
            Manual.Activate();
        }
    });

    internal void Log(LogLevel level, string message) => Logs.AppendLog(new LogEntry { Level = level, Message = message });

    /// <summary>
    /// Runs the action inline when already on the UI thread; otherwise it queues the action and
    /// returns a task that completes once the action has run.
    /// </summary>
    internal Task OnUi(Action action)
    {
        if (!Dispatcher.UIThread.CheckAccess())
            return Dispatcher.UIThread.InvokeAsync(action).GetTask();
        action();
        return Task.CompletedTask;
    }

    internal Task<T> OnUi<T>(Func<T> func) =>
        Dispatcher.UIThread.CheckAccess() ? Task.FromResult(func()) : Dispatcher.UIThread.InvokeAsync(func).GetTask();

    /// <summary>Envoie un message et attend la réponse du pair dans le délai configuré ; null sans réponse.</summary>
    internal async Task<string?> RequestAsync(string message, CancellationToken ct)
    {
        // The linked source stops the wait on either the caller's token or the configured timeout;
        // for example, TimeoutMs 5000 cancels after five seconds.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Config.TimeoutMs);
        // A null reply from SendRequestAsync means the link was inactive. A timeout also becomes
        // null, but the filter lets a cancellation of the caller's own token propagate.
        try
        {
            var reply = await Connection.SendRequestAsync(message, cts.Token);
            if (reply == null) Log(LogLevel.Warning, "Lien inactif : message non envoyé.");
            return reply;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Log(LogLevel.Warning, $"Pas de réponse du pair après {Config.TimeoutMs} ms.");
            return null;
        }
    }

    /// <summary>Un groupe par prélèvement ; complet quand toutes ses lignes ont leur résultat.</summary>
    internal void RefreshWorklistGroups()
    {
        // Groups are keyed by SampleId ignoring case, and the key keeps the first entry's
        // spelling; a group counts as complete when every entry has status CM.
        WorklistGroups.Clear();
        foreach (var g in ServerWorklist.GroupBy(e => e.SampleId, StringComparer.OrdinalIgnoreCase))
            WorklistGroups.Add(new WorklistGroup(g.Key, g.ToList(), g.All(e => e.Status == "CM")));
    }

    public void AddTestLineToSameSample(string sampleId)
    {
        var same = ServerWorklist.Where(e => string.Equals(e.SampleId, sampleId, StringComparison.OrdinalIgnoreCase)).ToList();
        // Nothing is added for an unknown sample, because there is no line to copy from.
        if (same.Count == 0) return;
        // The suffix starts at count plus one and skips order ids already taken; for example, S1
        // with two lines and an existing S1-3 gets S1-4.
        var n = same.Count + 1;
        while (ServerWorklist.Any(e => e.OrderId == $"{sampleId}-{n}")) n++;
        ServerWorklist.Add(same[0].CopyForNewTest($"{sampleId}-{n}"));
    }

    public Task SendOmlForSampleAsync(string sampleId) =>
        _lis.PushOrdersAsync(ServerWorklist.Where(e => string.Equals(e.SampleId, sampleId, StringComparison.OrdinalIgnoreCase)).ToList(), CancellationToken.None);

    public async Task PublishLisOrdersAsync(IReadOnlyList<WorklistEntry> entries, CancellationToken ct)
    {
        // Entries appear in the worklist first, on the UI thread, and are pushed to the peer only
        // when the topology has the LIS push orders or serve a passive download.
        await OnUi(() => { foreach (var e in entries) ServerWorklist.Add(e); });
        if (ConnectionWorklistTopology.LisPushesOrders(Config) || ConnectionWorklistTopology.LisPassiveWorklistDownload(Config))
            await _lis.PushOrdersAsync(entries, ct);
    }

    public Task<IReadOnlyList<WorklistEntry>> QueryWorklistAsync(string? sampleId, CancellationToken ct) =>
        _automate.QueryAsync(sampleId, ct);

    public Task SendResultsAsync(IReadOnlyList<ReceivedResult> results, CancellationToken ct) =>
        _automate.SendResultsAsync(results, ct);

    [RelayCommand]
    private Task Disconnect() => SessionWindowService.CloseSessionAsync(this);

    [RelayCommand(CanExecute = nameof(CanOpenGroupDetail))]
    private void OpenGroupDetail()
    {
        // CanExecute requires a selection, and NotifyCanExecuteChangedFor re-queries it whenever
        // SelectedGroup changes.
        var group = SelectedGroup!;
        // Takes a snapshot of this sample's results, matched ignoring case, for the detail window.
        var results = Results.Where(r => string.Equals(r.SampleId, group.SampleId, StringComparison.OrdinalIgnoreCase)).ToList();
        new WorklistGroupDetailWindow
        {
            DataContext = new WorklistGroupDetailViewModel(group, results, IsLis, this)
        }.Show();
    }

    private bool CanOpenGroupDetail() => SelectedGroup != null;

    public void Dispose()
    {
        // Manual is deactivated and exchange rows are detached before the connection itself is
        // disposed.
        if (_manualActive) Manual.Deactivate();
        foreach (var x in Exchanges) x.Detach();
        Connection.Dispose();
    }
}
