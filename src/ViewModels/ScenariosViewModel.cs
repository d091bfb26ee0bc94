/*
 * Drives the scenarios screen: bound input properties describe each scenario card, and commands
 * turn those inputs into worklist orders (LIS role) or generated results (Automate role) sent
 * through the shared session. Every scenario runs through RunScenarioAsync, which resets the
 * counters, raises the busy flags, runs a body with a fresh cancellation token, and then writes a
 * completion message built from what the body counted. Bodies call GateAsync and DelayAsync
 * between steps, so Pause only takes effect at those points and Cancel surfaces there as an
 * OperationCanceledException. Orders come from the scenario banks through MakeSample, and results
 * come from the result-generation rules through MakeResults. Recipes capture a fixed list of input
 * properties by reflection into a JSON store and write them back on load.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Localization;
using JalriRel.Models;
using JalriRel.Services;
using JalriRel.Views;
using Avalonia.Threading;
using NorveRel.Controls;

namespace JalriRel.ViewModels;

/// <summary>Scenarios workspace: four-tile picker, detail panel, completion banner, recipe library.</summary>
public partial class ScenariosViewModel : ViewModelBase
{
    // ─── Card selection ───────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAutomateScenarios))]
    [NotifyPropertyChangedFor(nameof(HasActiveConnection))]
    [NotifyPropertyChangedFor(nameof(ShowAutomateOnlyHint))]
    [NotifyPropertyChangedFor(nameof(ShowLisOnlyHint))]
    [NotifyPropertyChangedFor(nameof(ShowDisconnectedScenariosHint))]
    [NotifyPropertyChangedFor(nameof(ShowResultsDataTab))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateResultsCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateQueryOnlyCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateCreateAndRespondCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenAdvancedAutomateDialogCommand))]
    private bool _isAutomateConnection;

    /// <summary>
    /// When On: after each delivery, <c>POST /externalapi/v1.3/SampleProcessingResult</c> and on
    /// <c>Acknowledged</c>, confirm via <c>SampleStatus/GetSampleStatus</c> (Intero Bench LIS worklist upload).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBulkAutoSendHint))]
    [NotifyPropertyChangedFor(nameof(ImmediateSummary))]
    [NotifyPropertyChangedFor(nameof(SeriesSummary))]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private bool _isLisWorklistUploadDelivery;

    /// <summary>
    /// Mirrors session.IsConnected. The constructor sets it once, and the session's PropertyChanged
    /// handler keeps it current; it gates every Automate start command and the disconnected hints.
    /// </summary>
    [ObservableProperty] private bool _isPeerConnected;
    /// <summary>One-line mode/protocol/worklist/peer context under the title.</summary>
    [ObservableProperty] private string _contextModeLabel = "Protocol: Host Query (ASTM E1394)";
    /// <summary>
    /// The context labels below are only initial text: the constructor's call to
    /// RefreshContextBanner replaces them with French labels built from the session configuration.
    /// </summary>
    [ObservableProperty] private string _contextProtocolLabel = "—";
    [ObservableProperty] private string _contextWorklistLabel = "Worklist: —";
    [ObservableProperty] private string _contextPeerLabel = "Not connected";
    [ObservableProperty] private string _contextActionHint = "Connect to a Lis Analyzer runtime to send Results.";
    [ObservableProperty] private bool _showContextActionHint = true;
    /// <summary>
    /// Both summaries are rewritten by RefreshContextBanner from the current bank and rule counts
    /// each time it runs.
    /// </summary>
    [ObservableProperty] private string _scenarioBanksSummary = "Scenario banks ready";
    [ObservableProperty] private string _resultsBankSummary = "Results bank ready";

    /// <summary>
    /// True when the scenario bank holds at least one test. CanStartLis needs it because MakeSample
    /// picks from the bank's tests, and create-and-respond needs it as well.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartImmediateBatchCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartNumberedSeriesCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartTimedFlowCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateCreateAndRespondCommand))]
    private bool _scenarioBanksReady = true;

    /// <summary>
    /// True when the result-generation store holds at least one rule; without rules MakeResults
    /// produces nothing, so the Automate results and create commands stay disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateResultsCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateCreateAndRespondCommand))]
    private bool _resultsBankReady = true;

    [ObservableProperty] private int _dataSetsTabIndex;

    /// <summary>Which tile's detail panel is shown. Clicking a tile expands its panel inline beneath the tiles.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImmediateSelected))]
    [NotifyPropertyChangedFor(nameof(IsSeriesSelected))]
    [NotifyPropertyChangedFor(nameof(IsFlowSelected))]
    [NotifyPropertyChangedFor(nameof(IsAutomateSelected))]
    [NotifyPropertyChangedFor(nameof(IsAutomateQueryOnlySelected))]
    [NotifyPropertyChangedFor(nameof(IsAutomateCreateSelected))]
    [NotifyPropertyChangedFor(nameof(ShowAutomateDetailPanel))]
    [NotifyPropertyChangedFor(nameof(ShowDetailPanel))]
    [NotifyPropertyChangedFor(nameof(DetailPanelTitle))]
    [NotifyPropertyChangedFor(nameof(AutomateSummary))]
    [NotifyCanExecuteChangedFor(nameof(OpenAdvancedAutomateDialogCommand))]
    private ScenarioCardKind _selectedCard = ScenarioCardKind.ImmediateBatch;

    /// <summary>
    /// Every start command's CanExecute depends on the selected card, so all are re-queried here,
    /// not only those listed in the attributes. The role and the delivery mode come from the
    /// session's configuration, so the card choice never changes them.
    /// </summary>
    partial void OnSelectedCardChanged(ScenarioCardKind value)
    {
        // Query-only asks for the whole worklist, so the SID pattern flag it shares with the
        // Automate card is switched Off; returning to the Automate card therefore shows the
        // pattern Off.
        if (value == ScenarioCardKind.AutomateQueryOnly)
            ResetDetailActionsToDefault();

        StartImmediateBatchCommand.NotifyCanExecuteChanged();
        StartNumberedSeriesCommand.NotifyCanExecuteChanged();
        StartTimedFlowCommand.NotifyCanExecuteChanged();
        AutomateStartCommand.NotifyCanExecuteChanged();
        StartAutomateResultsCommand.NotifyCanExecuteChanged();
        StartAutomateQueryOnlyCommand.NotifyCanExecuteChanged();
        StartAutomateCreateAndRespondCommand.NotifyCanExecuteChanged();
        OpenAdvancedAutomateDialogCommand.NotifyCanExecuteChanged();
        Notify(nameof(IsImmediateSelected), nameof(IsSeriesSelected), nameof(IsFlowSelected),
            nameof(IsAutomateSelected), nameof(IsAutomateQueryOnlySelected), nameof(IsAutomateCreateSelected), nameof(ShowAutomateDetailPanel), nameof(ShowDetailPanel),
            nameof(DetailPanelTitle), nameof(AutomateSummary));
        // AutomateCreateSummary is not listed on the card property, so it is raised here by hand
        // to keep the create panel text current when that panel appears.
        OnPropertyChanged(nameof(AutomateCreateSummary));
        // The banner refresh re-reads both bank stores, so the readiness flags and start commands
        // catch up with bank edits each time the user switches cards.
        RefreshContextBanner();
    }

    /// <summary>
    /// The three LIS summaries all embed DeliveryText, which depends on this flag, so they must be
    /// re-read together.
    /// </summary>
    partial void OnIsLisWorklistUploadDeliveryChanged(bool value)
    {
        Notify(nameof(ShowBulkAutoSendHint), nameof(ImmediateSummary), nameof(SeriesSummary), nameof(FlowSummary));
    }

    // ─── Immediate inputs ─────────────────────────────────────────────

    /// <summary>Immediate: SIDs start at 10001 and increment from <see cref="ImmediateSampleCount"/> (MedProtocol dispense range).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImmediateSummary))]
    private decimal _immediateSampleCount = 3;

    partial void OnImmediateSampleCountChanged(decimal value) => Notify(nameof(ImmediateSummary));

    // ─── Series inputs ────────────────────────────────────────────────

    /// <summary>Series: fixed SIDs in one tube, step defaults to 1; per-row SIDs may still differ (e.g. 1–5 ascending or a custom block such as 3,5,561,7,9).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SeriesSummary))]
    private decimal _seriesFirstTube = 1;

    /// <summary>
    /// The series summary counts last − first + 1, floored at 0: first 1 and last 15 give 15
    /// samples, while first 10 and last 5 give 0, and in that case the publishing loop runs no
    /// iteration either.
    /// </summary>
    partial void OnSeriesFirstTubeChanged(decimal value) => Notify(nameof(SeriesSummary));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SeriesSummary))]
    private decimal _seriesLastTube = 15;

    partial void OnSeriesLastTubeChanged(decimal value) => Notify(nameof(SeriesSummary));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SeriesSummary))]
    private string _seriesSampleIdPrefix = "";

    partial void OnSeriesSampleIdPrefixChanged(string value) => Notify(nameof(SeriesSummary));

    // ─── Timed flow inputs ────────────────────────────────────────────

    /// <summary>Flow: shorter run for Start/Cancel / Stop / Resume demos (default 2 h).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private decimal _flowDurationHours = 2;

    /// <summary>
    /// Hours and minutes are added into one total before reaching RunTimedAsync: 2 h 0 min becomes
    /// 120 minutes, and 1 h 30 min becomes 90.
    /// </summary>
    partial void OnFlowDurationHoursChanged(decimal value) => Notify(nameof(FlowSummary));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private decimal _flowDurationMinutes;

    partial void OnFlowDurationMinutesChanged(decimal value) => Notify(nameof(FlowSummary));

    /// <summary>Off = Realistic-style variable timing (20–60s delivery + 60–600s gap, at least one run every hour). On = fixed interval - use for short demos.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private bool _flowUseFixedInterval;

    partial void OnFlowUseFixedIntervalChanged(bool value) => Notify(nameof(FlowSummary));

    /// <summary>Sample flow interval between injections in minutes when <see cref="FlowUseFixedInterval"/> is true; rounded to match sim integer minutes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private decimal _flowIntervalMinutes = 3;
    /// <summary>
    /// The summary shows FlowIntervalMinutesRounded, so a typed 2.5 appears as 2 (Math.Round on a
    /// decimal rounds half to even) and 0.3 appears as 1 because of the floor.
    /// </summary>
    partial void OnFlowIntervalMinutesChanged(decimal value) => OnPropertyChanged(nameof(FlowSummary));

    /// <summary>LIS poll interval (seconds) during <see cref="RunAutomateResultsAsync"/>. Lower = faster discovery, higher LIS query traffic.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomateSummary))]
    private decimal _automatePollIntervalSeconds = 5;
    /// <summary>
    /// Passed as PollIntervalSeconds; the polling loop never waits less than 0.5 s between worklist
    /// queries, whatever value is typed here.
    /// </summary>
    partial void OnAutomatePollIntervalSecondsChanged(decimal value) => OnPropertyChanged(nameof(AutomateSummary));

    /// <summary>Bump to allow many samples as tubes appear; hard-capped in code to avoid accidental floods.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomateSummary))]
    private decimal _automateMaxResults = 24;
    /// <summary>
    /// StartAutomateResultsAsync clamps this to 0–5000 before use, and 0 means the loop never stops
    /// on a result count.
    /// </summary>
    partial void OnAutomateMaxResultsChanged(decimal value) => OnPropertyChanged(nameof(AutomateSummary));

    /// <summary>0 = only stop on max results / Cancel. N &gt; 0 = run at most N minutes total.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomateSummary))]
    private decimal _automateDurationMinutes = 0;
    /// <summary>
    /// At 0 the polling loop's end time becomes DateTime.MaxValue, so only the result cap or Cancel
    /// ends the run.
    /// </summary>
    partial void OnAutomateDurationMinutesChanged(decimal value) => OnPropertyChanged(nameof(AutomateSummary));

    /// <summary>How many distinct samples the Create workflow sends (1–200).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomateCreateSummary))]
    private decimal _automateCreateSampleCount = 3;

    /// <summary>Same rules as Realistic: per-tube SID numbers &gt; 0 and within count, or leave Off for --- display only.</summary>
    [ObservableProperty]
    private bool _automateUseSidPattern;

    /// <summary>
    /// The prefix and the suffix are both trimmed when the options are built, so surrounding spaces
    /// never reach the formatted SID.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private string? _automateSidPrefix = "";

    [ObservableProperty]
    [NotNull]
    private string? _automateSidSuffix = "";

    /// <summary>Per-tube SID number when <see cref="AutomateUseSidPattern"/> is On.</summary>
    [ObservableProperty]
    private decimal _automateSidFirstNumber = 1;

    /// <summary>Step between consecutive tube numbers (1–99).</summary>
    [ObservableProperty]
    private decimal _automateSidIncrement = 1;

    /// <summary>
    /// Cast to int, so any fractional part is dropped, then passed as SidNumberPadWidth to the SID
    /// pattern formatter.
    /// </summary>
    [ObservableProperty]
    private decimal _automateSidPadWidth;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCompletionBanner))]
    [NotifyPropertyChangedFor(nameof(ScenarioBusyDisplayText))]
    [NotifyCanExecuteChangedFor(nameof(StartImmediateBatchCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartNumberedSeriesCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartTimedFlowCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateResultsCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateQueryOnlyCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateCreateAndRespondCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenAdvancedIncrementalDialogCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenAdvancedRealisticDialogCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenAdvancedAutomateDialogCommand))]
    private bool _isScenarioBusy;
    /// <summary>
    /// Busy changes also affect the stop, pause and resume buttons and commands that the attributes
    /// do not list, such as the bulk workload dialog and AutomateStart, so every scenario command
    /// is re-queried here.
    /// </summary>
    partial void OnIsScenarioBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCompletionBanner));
        OnPropertyChanged(nameof(ScenarioBusyDisplayText));
        Notify(nameof(ShowRealisticLisStopButton), nameof(ShowPauseScenarioButton), nameof(ShowResumeScenarioButton));
        NotifyAllScenarioCommands();
    }

    /// <summary>Timestamp + status of the last completed automated call (shown in the completion banner).</summary>
    [ObservableProperty]
    [NotNull]
    [NotifyPropertyChangedFor(nameof(ShowCompletionBanner))]
    private string? _scenarioCompletionMessage = "";
    /// <summary>
    /// The banner depends on both this message and the busy flag, and only the flag is wired by
    /// attribute for the busy case.
    /// </summary>
    partial void OnScenarioCompletionMessageChanged(string? value) => OnPropertyChanged(nameof(ShowCompletionBanner));

    /// <summary>
    /// Set from RunScenarioAsync's realistic argument, which is true only for the run started from
    /// the realistic simulation dialog.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRealisticLisStopButton))]
    [NotifyPropertyChangedFor(nameof(ShowPauseScenarioButton))]
    [NotifyPropertyChangedFor(nameof(ShowResumeScenarioButton))]
    [NotifyCanExecuteChangedFor(nameof(CancelRealisticLisSimulationCommand))]
    [NotifyCanExecuteChangedFor(nameof(PauseScenarioCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResumeScenarioCommand))]
    private bool _isRealisticLisSimulationRunning;
    /// <summary>Stop-all button, visible when any scenario is running or queued, not only the realistic simulation.</summary>
    [SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0034:Direct field reference to [ObservableProperty] backing field", Justification = "Reads backing field during generated property setter.")]
    public bool ShowRealisticLisStopButton =>
        IsRealisticLisSimulationRunning || IsScenarioBusy || IsAutomateRandomResultsRunning;

    /// <summary>
    /// Set from RunScenarioAsync's automate argument, which only RunAutomateResultsAsync passes as
    /// true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAutomateRandomStopButton))]
    [NotifyPropertyChangedFor(nameof(ShowPauseScenarioButton))]
    [NotifyPropertyChangedFor(nameof(ShowResumeScenarioButton))]
    [NotifyPropertyChangedFor(nameof(ScenarioBusyDisplayText))]
    [NotifyCanExecuteChangedFor(nameof(CancelAutomateRandomResultsCommand))]
    [NotifyCanExecuteChangedFor(nameof(PauseScenarioCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResumeScenarioCommand))]
    private bool _isAutomateRandomResultsRunning;
    /// <summary>
    /// The pill text reads this flag, so its change must refresh the computed text.
    /// </summary>
    partial void OnIsAutomateRandomResultsRunningChanged(bool value) => OnPropertyChanged(nameof(ScenarioBusyDisplayText));

    /// <summary>
    /// Polled every 250 ms by GateAsync while true; RunScenarioAsync clears it both when a run
    /// starts and when it ends, so a pause never carries over into the next run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPauseScenarioButton))]
    [NotifyPropertyChangedFor(nameof(ShowResumeScenarioButton))]
    [NotifyPropertyChangedFor(nameof(ScenarioBusyDisplayText))]
    [NotifyCanExecuteChangedFor(nameof(PauseScenarioCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResumeScenarioCommand))]
    private bool _isScenarioPaused;

    /// <summary>Pause/Resume work for any scenario card — runs flow, series, AND automate modes.</summary>
    [SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0034:Direct field reference to [ObservableProperty] backing field", Justification = "Reads backing field during generated property setter.")]
    public bool ShowPauseScenarioButton =>
        (IsRealisticLisSimulationRunning || IsScenarioBusy || IsAutomateRandomResultsRunning) && !IsScenarioPaused;
    [SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0034:Direct field reference to [ObservableProperty] backing field", Justification = "Reads backing field during generated property setter.")]
    public bool ShowResumeScenarioButton =>
        (IsRealisticLisSimulationRunning || IsScenarioBusy || IsAutomateRandomResultsRunning) && IsScenarioPaused;

    /// <summary>
    /// Written by scenario bodies at each step (current sample, next send time, next poll) and
    /// cleared when the run ends.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    [NotifyPropertyChangedFor(nameof(ScenarioBusyDisplayText))]
    private string? _scenarioBusyDetail = "";
    /// <summary>
    /// Any detail change must refresh the pill text, because the text is computed and never stored.
    /// Bound views re-read ScenarioBusyDisplayText only after this notification, so each new detail
    /// shows up.
    /// </summary>
    partial void OnScenarioBusyDetailChanged(string? value) =>
        OnPropertyChanged(nameof(ScenarioBusyDisplayText));

    /// <summary>Busy status for the toolbar pill, e.g. <c>Queued - POST to tube 5 (job running)</c>. Paused runs show a Paused label.</summary>
    [SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0034:Direct field reference to [ObservableProperty] backing field", Justification = "Reads backing fields during generated property getter.")]
    public string ScenarioBusyDisplayText
    {
        get
        {
            // The three flags match IsAnyScenarioRunning, so the pill shows text exactly when the
            // stop button is available.
            if (IsRealisticLisSimulationRunning || IsScenarioBusy || IsAutomateRandomResultsRunning)
            {
                // Null-safe and trimmed, so a detail made only of spaces counts as no detail.
                var d = (ScenarioBusyDetail ?? "").Trim();
                // Only reached for unexpected busy flags with no detail; avoids a redundant "Running - Running…"
                var baseLabel = d.Length == 0
                    ? "Running…"
                    : "Running - " + d;
                // With detail "Lot immédiat" and the run paused, the pill reads "Paused - Running
                // - Lot immédiat".
                return IsScenarioPaused ? "Paused - " + baseLabel : baseLabel;
            }

            // Idle state: no run flag is set, so the pill text is empty.
            return "";
        }
    }

    /// <summary>
    /// Load and Delete both dereference this selection, so their CanExecute must be refreshed
    /// whenever it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadRecipeCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteRecipeCommand))]
    private ScenarioRecipeRowViewModel? _selectedRecipe;

    [ObservableProperty]
    [NotNull]
    private string? _newRecipeName = "";

    // ─── Session, computed properties ─────────────────────────────────

    private readonly SessionViewModel _session;
    /// <summary>
    /// One generator shared by Uniform, MakeSample and MakeResults, so all random draws in a run
    /// come from the same sequence.
    /// </summary>
    private readonly Random _rng = new();
    /// <summary>
    /// Token source of the current run only; both cancel commands call Cancel on it, and it is null
    /// between runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Reset at the start of every run and incremented by PublishAsync and SendResultsAsync. The
    /// polling loop compares _samples with its send cap, and the completion message reports both
    /// values.
    /// </summary>
    private int _samples, _lines;
    /// <summary>
    /// Free text appended to the completion message; only query-only fills it, with the list of
    /// received orders.
    /// </summary>
    private string _extra = "";

    public ScenariosViewModel(SessionViewModel session)
    {
        _session = session;
        // The role is read once from the configuration; nothing in this class changes it
        // afterwards.
        IsAutomateConnection = session.Config.Mode == ConnectionMode.Automate;
        // Delivery counts as a LIS upload when the LIS either pushes orders or serves them for
        // passive download; this only changes the summary wording and the bulk hint.
        IsLisWorklistUploadDelivery = ConnectionWorklistTopology.LisPushesOrders(session.Config)
                                      || ConnectionWorklistTopology.LisPassiveWorklistDownload(session.Config);
        IsPeerConnected = session.IsConnected;
        // An Automate connection opens on the Automate card, because the LIS cards cannot start in
        // that role (CanStartLis requires a non-Automate connection).
        if (IsAutomateConnection)
            SelectedCard = ScenarioCardKind.Automate;
        // Only IsConnected changes are handled; other session property changes are ignored.
        session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SessionViewModel.IsConnected)) return;
            // The update is posted to the UI thread so that bound properties and CanExecute
            // notifications are raised there, whichever thread raised the session event.
            Dispatcher.UIThread.Post(() =>
            {
                IsPeerConnected = session.IsConnected;
                Notify(nameof(HasActiveConnection), nameof(ShowDisconnectedScenariosHint));
                RefreshContextBanner();
                NotifyAllScenarioCommands();
            });
        };
        // Recipes are loaded before the first banner refresh; LoadRecipes appends, so this runs
        // against the empty collection.
        LoadRecipes();
        RefreshContextBanner();
    }

    public bool ShowAutomateScenarios => IsAutomateConnection;
    public bool HasActiveConnection => IsPeerConnected;
    public bool ShowAutomateOnlyHint => !IsAutomateConnection;
    public bool ShowLisOnlyHint => IsAutomateConnection;
    public bool ShowDisconnectedScenariosHint => !IsPeerConnected;
    public bool ShowResultsDataTab => IsAutomateConnection;
    /// <summary>
    /// The bulk auto-send hint applies only in the LIS role with upload delivery; in the Automate
    /// role it stays hidden even when the topology flag is set.
    /// </summary>
    public bool ShowBulkAutoSendHint => IsLisWorklistUploadDelivery && !IsAutomateConnection;

    /// <summary>
    /// Shared tail of the three LIS summaries: the first phrase is used when orders go straight to
    /// the analyzer, the second when they wait in the worklist for a query.
    /// </summary>
    private string DeliveryText => IsLisWorklistUploadDelivery
        ? "envoyés aussitôt à l'automate (OML non sollicité)"
        : "mis en worklist, en attente de l'interrogation de l'automate";

    /// <summary>
    /// The range matches RunImmediateAsync's 10000 + i: a count of 3 reads "SID 10001 à 10003".
    /// </summary>
    public string ImmediateSummary =>
        $"{(int)ImmediateSampleCount} échantillon(s), SID 10001 à {10000 + (int)ImmediateSampleCount}, {DeliveryText}.";

    /// <summary>
    /// The (int) casts truncate fractional inputs, and the sample count uses the same inclusive
    /// arithmetic as the series loop, floored at 0.
    /// </summary>
    public string SeriesSummary =>
        $"Tubes {SeriesSampleIdPrefix}{(int)SeriesFirstTube} à {SeriesSampleIdPrefix}{(int)SeriesLastTube} " +
        $"({Math.Max(0, (int)SeriesLastTube - (int)SeriesFirstTube + 1)} échantillon(s)), {DeliveryText}.";

    public string FlowSummary =>
        $"Flux de {(int)FlowDurationHours} h {(int)FlowDurationMinutes} min, un échantillon " +
        (FlowUseFixedInterval ? $"toutes les {FlowIntervalMinutesRounded} min" : "toutes les 1 à 10 min (aléatoire)") + $", {DeliveryText}.";

    /// <summary>
    /// At least one minute, because the flow uses this value both for display and as the real gap
    /// (multiplied by 60 seconds).
    /// </summary>
    private int FlowIntervalMinutesRounded => Math.Max(1, (int)Math.Round(FlowIntervalMinutes));

    /// <summary>
    /// Query-only gets fixed text. Otherwise a result cap of 0 reads as "all samples" and a
    /// duration of 0 as "until stopped", matching how the polling loop treats those zeros.
    /// </summary>
    public string AutomateSummary => SelectedCard == ScenarioCardKind.AutomateQueryOnly
        ? "Une interrogation de toute la worklist ; les ordres reçus sont listés à la fin."
        : $"Interrogation toutes les {AutomatePollIntervalSeconds} s, résultats pour au plus " +
          (AutomateMaxResults > 0 ? $"{(int)AutomateMaxResults} échantillon(s)" : "tous les échantillons") +
          (AutomateDurationMinutes > 0 ? $", pendant {AutomateDurationMinutes} min." : ", jusqu'à l'arrêt.");

    public string AutomateCreateSummary =>
        $"L'automate crée {ClampedCreateCount} échantillon(s) à partir des banques et envoie aussitôt leurs résultats.";

    /// <summary>
    /// Cast after clamping: 0 or −5 give 1, 500 gives 200, and 7.9 gives 7.
    /// </summary>
    private int ClampedCreateCount => (int)Math.Clamp(AutomateCreateSampleCount, 1, 200);

    public bool IsImmediateSelected => SelectedCard == ScenarioCardKind.ImmediateBatch;
    public bool IsSeriesSelected => SelectedCard == ScenarioCardKind.Series;
    public bool IsFlowSelected => SelectedCard == ScenarioCardKind.Flow;
    public bool IsAutomateSelected => SelectedCard == ScenarioCardKind.Automate;
    public bool IsAutomateQueryOnlySelected => SelectedCard == ScenarioCardKind.AutomateQueryOnly;
    public bool IsAutomateCreateSelected => SelectedCard == ScenarioCardKind.AutomateCreate;
    public bool ShowAutomateDetailPanel => SelectedCard.IsAutomateCard();
    public bool ShowDetailPanel => SelectedCard.IsBulkAutoSendCard();

    /// <summary>
    /// The default arm covers AutomateCreate and any other kind, so an unlisted card shows the
    /// create title.
    /// </summary>
    public string DetailPanelTitle => SelectedCard switch
    {
        ScenarioCardKind.ImmediateBatch => "Lot immédiat",
        ScenarioCardKind.Series => "Série numérotée",
        ScenarioCardKind.Flow => "Flux minuté",
        ScenarioCardKind.Automate => "Résultats sur tous les tubes",
        ScenarioCardKind.AutomateQueryOnly => "Interrogation seule",
        _ => "Créer et répondre",
    };

    /// <summary>
    /// RunScenarioAsync clears the message when a run starts and sets it after clearing the busy
    /// flag, so the banner appears only between runs.
    /// </summary>
    public bool ShowCompletionBanner => !IsScenarioBusy && !string.IsNullOrEmpty(ScenarioCompletionMessage);
    public bool ShowAutomateRandomStopButton => IsAutomateRandomResultsRunning;

    private void RefreshContextBanner()
    {
        var c = _session.Config;
        ContextModeLabel = IsAutomateConnection ? "Rôle : Automate" : "Rôle : LIS";
        // Any protocol other than HL7 v2.5.1 is labelled as ASTM.
        ContextProtocolLabel = c.LabProtocol == LabProtocol.Hl7V251 ? "HL7 v2.5.1 (MLLP)" : "ASTM E1381 / LIS2-A2";
        // The default arm labels the download mode and any other mode as unsolicited OML download.
        ContextWorklistLabel = "Worklist : " + c.WorklistDeliveryMode switch
        {
            WorklistDeliveryMode.QueryResponse => "interrogation / réponse",
            WorklistDeliveryMode.UnsolicitedOmlUpload => "OML non sollicité (envoi par le LIS)",
            _ => "OML non sollicité (téléchargement)",
        };
        ContextPeerLabel = IsPeerConnected ? "Pair connecté" : "Non connecté";
        ContextActionHint = IsAutomateConnection
            ? "Connectez-vous au LIS pour interroger la worklist et envoyer des résultats."
            : "Sans automate connecté, les ordres créés attendent dans la worklist.";
        // The action hint shows only while no peer is connected.
        ShowContextActionHint = !IsPeerConnected;
        // Both stores are read on every refresh, so readiness follows their current content rather
        // than the content at construction.
        var banks = new ScenarioBanksStore().GetData();
        ScenarioBanksReady = banks.Tests.Any();
        ScenarioBanksSummary = $"Banques : {banks.LastNames.Count} noms, {banks.Tests.Count()} analyses";
        var rules = new ResultGenerationBankStorage().LoadRules();
        ResultsBankReady = rules.Count > 0;
        ResultsBankSummary = $"Banque de résultats : {rules.Count} règle(s)";
    }

    /// <summary>Query-only interroge toute la worklist : le motif de SID de la carte Résultats est effacé.</summary>
    private void ResetDetailActionsToDefault() => AutomateUseSidPattern = false;

    /// <summary>
    /// Covers every scenario start, dialog, cancel, pause and resume command. The card and recipe
    /// commands are left out because their CanExecute does not depend on run or connection state.
    /// </summary>
    private void NotifyAllScenarioCommands()
    {
        foreach (var c in new IRelayCommand[]
                 {
                     StartImmediateBatchCommand, StartNumberedSeriesCommand, StartTimedFlowCommand,
                     StartAutomateResultsCommand, StartAutomateQueryOnlyCommand, StartAutomateCreateAndRespondCommand,
                     AutomateStartCommand, OpenAdvancedAutomateDialogCommand, OpenAdvancedIncrementalDialogCommand,
                     OpenAdvancedRealisticDialogCommand, OpenBulkWorkloadDialogCommand,
                     CancelRealisticLisSimulationCommand, CancelAutomateRandomResultsCommand,
                     PauseScenarioCommand, ResumeScenarioCommand,
                 })
            c.NotifyCanExecuteChanged();
    }

    // ─── Commands ─────────────────────────────────────────────────────

    private bool CanStartLis() => !IsScenarioBusy && ScenarioBanksReady && !IsAutomateConnection;
    /// <summary>
    /// The Automate checks build on one another: query-only needs an idle Automate connection with
    /// a peer, results also need a result rule, and create also needs scenario bank tests.
    /// </summary>
    private bool CanStartAutomateQueryOnly() => !IsScenarioBusy && IsAutomateConnection && IsPeerConnected;
    private bool CanStartAutomateResults() => CanStartAutomateQueryOnly() && ResultsBankReady;
    private bool CanStartAutomateCreateAndRespond() => CanStartAutomateResults() && ScenarioBanksReady;
    /// <summary>
    /// The advanced dialog is offered only on the Automate card, since it edits that card's polling
    /// options.
    /// </summary>
    private bool CanOpenAdvancedAutomateDialog() => CanStartAutomateResults() && SelectedCard == ScenarioCardKind.Automate;
    private bool IsAnyScenarioRunning() => IsRealisticLisSimulationRunning || IsScenarioBusy || IsAutomateRandomResultsRunning;
    private bool CanPauseScenario() => IsAnyScenarioRunning() && !IsScenarioPaused;
    private bool CanResumeScenario() => IsAnyScenarioRunning() && IsScenarioPaused;
    private bool HasSelectedRecipe() => SelectedRecipe is not null;

    [RelayCommand]
    private void SelectCard(ScenarioCardKind kind) => SelectedCard = kind;

    [RelayCommand(CanExecute = nameof(CanStartLis))]
    private Task StartImmediateBatchAsync() => RunImmediateAsync((int)ImmediateSampleCount);

    /// <summary>
    /// SIDs run from 10001 to 10000 + count; a count of 0 publishes nothing and the run still
    /// completes with zero samples.
    /// </summary>
    private Task RunImmediateAsync(int count) => RunScenarioAsync("Lot immédiat", false, false, "analyse(s) publiée(s)", async ct =>
    {
        var banks = new ScenarioBanksStore().GetData();
        for (int i = 1; i <= count; i++)
            await PublishAsync(MakeSample(banks, (10000 + i).ToString(CultureInfo.InvariantCulture), banks.Tests), ct);
    });

    [RelayCommand(CanExecute = nameof(CanStartLis))]
    private Task StartNumberedSeriesAsync() => RunScenarioAsync("Série numérotée", false, false, "analyse(s) publiée(s)", async ct =>
    {
        var banks = new ScenarioBanksStore().GetData();
        // Inclusive loop with the trimmed prefix glued to the bare number, e.g. prefix "T" with
        // tubes 1–3 gives T1, T2, T3; when first is greater than last, nothing is sent.
        for (int n = (int)SeriesFirstTube; n <= (int)SeriesLastTube; n++)
            await PublishAsync(MakeSample(banks, SeriesSampleIdPrefix.Trim() + n, banks.Tests), ct);
    });

    /// <summary>
    /// The gap is either the rounded fixed interval in seconds or a random 60–600 s. The SID is a
    /// timestamp to the second, so the loop index k is ignored.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartLis))]
    private Task StartTimedFlowAsync() => RunTimedAsync("Flux minuté", (double)(FlowDurationHours * 60 + FlowDurationMinutes),
        () => FlowUseFixedInterval ? FlowIntervalMinutesRounded * 60 : Uniform(60, 600),
        _ => DateTime.Now.ToString("yyMMddHHmmss"), false);

    /// <summary>Un échantillon tout de suite puis un par intervalle, jusqu'à la fin de la durée.</summary>
    private Task RunTimedAsync(string label, double minutes, Func<double> gapSeconds, Func<int, string> sid, bool realistic,
        IReadOnlyList<string>? testCodes = null) =>
        RunScenarioAsync(label, realistic, false, "analyse(s) publiée(s)", async ct =>
        {
            // Bank data is read once per run, so bank edits made during a run take effect only on
            // the next run.
            var banks = new ScenarioBanksStore().GetData();
            // Les tests actifs de la demande réaliste remplacent ceux des banques.
            var tests = testCodes is { Count: > 0 }
                ? testCodes.Select(c => banks.Tests.FirstOrDefault(t => t.Code == c) ?? new ScenarioTestItem { Code = c, ProportionPercent = 100 }).ToList()
                : banks.Tests;
            // The end time is fixed on wall-clock time, so time spent paused counts against the
            // duration.
            var end = DateTime.Now.AddMinutes(minutes);
            for (int k = 0; DateTime.Now < end; k++)
            {
                // The first sample goes out at once, before any wait.
                await PublishAsync(MakeSample(banks, sid(k), tests), ct);
                // The gap is floored at 1 s to keep the loop from spinning when a gap function
                // returns zero or a negative value.
                var next = DateTime.Now.AddSeconds(Math.Max(1, gapSeconds()));
                // The run stops instead of waiting past the end: with 120 minutes and a fixed
                // 3-minute gap, sends happen at about 0, 3, …, 117 minutes, roughly 40 samples,
                // and the next one at 120 breaks the loop.
                if (next >= end) break;
                ScenarioBusyDetail = $"{label} : {_samples} envoyé(s), prochain à {next:HH:mm:ss}";
                // DelayAsync also passes through the pause gate, so a pause that begins during the
                // wait holds the next send.
                await DelayAsync(next - DateTime.Now, ct);
            }
        });

    [RelayCommand(CanExecute = nameof(CanStartLis))]
    private async Task OpenAdvancedIncrementalDialogAsync()
    {
        var vm = new IncrementalWorkloadDialogViewModel();
        // The run starts only when the dialog returned true and produced options; closing or
        // cancelling the dialog does nothing.
        if (!await ShowDialogAsync(new IncrementalWorkloadDialog { DataContext = vm }) || vm.ConfirmedOptions is not { } o)
            return;
        await RunScenarioAsync("Charge incrémentielle", false, false, "analyse(s) publiée(s)", async ct =>
        {
            var banks = new ScenarioBanksStore().GetData();
            // Inclusive tube loop; the SID is prefix + tube number + suffix.
            for (int n = o.FirstTube; n <= o.LastTube; n++)
            {
                var sample = MakeSample(banks, o.SampleIdPrefix + n + o.SampleIdSuffix, o.Tests);
                // With a fixed patient, every line of the sample is overwritten with the dialog's
                // identity, and the patient ID follows the tube number the same way the SID does.
                if (!o.RandomPatientFromBank)
                    foreach (var e in sample)
                    {
                        e.PatientId = o.PatientIdPrefix + n + o.PatientIdSuffix;
                        e.PatientLastName = o.FixedLastName;
                        e.PatientFirstName = o.FixedFirstName;
                    }
                await PublishAsync(sample, ct);
            }
        });
    }

    [RelayCommand(CanExecute = nameof(CanStartLis))]
    private async Task OpenAdvancedRealisticDialogAsync()
    {
        // Uses the open parameters view model when one exists, otherwise a fresh one with default
        // settings.
        var parameters = SessionWindowService.Parameters ?? new ParametersViewModel();
        // A null result means the user cancelled, and no run starts.
        if (await parameters.SelectRealisticLisSimulationConfigurationAsync(parameters.RealisticSimulationRequest) is not { } request)
            return;
        var o = request.Options;
        // The dialog works in minutes, so each gap is multiplied by 60 for RunTimedAsync. The SID
        // is either a timestamp or first number + k, between the prefix and the suffix.
        await RunTimedAsync("Simulation réaliste", o.DurationHours * 60 + o.DurationMinutes,
            () => 60 * (o.UseFixedInterval ? o.FixedIntervalMinutes : Uniform(o.RangeMinMinutes, o.RangeMaxMinutes)),
            k => o.SidPrefix + (o.SidUseTimestamp ? DateTime.Now.ToString("yyMMddHHmmss") : (o.SidFirstNumber + k).ToString(CultureInfo.InvariantCulture)) + o.SidSuffix,
            true, request.TestCodes);
    }

    [RelayCommand(CanExecute = nameof(CanStartLis))]
    private async Task OpenBulkWorkloadDialogAsync()
    {
        // The dialog starts from the card's count, but the count chosen there is used only for
        // this run and is not written back to ImmediateSampleCount.
        var vm = new BulkWorkloadSampleCountDialogViewModel { SampleCount = ImmediateSampleCount };
        if (await ShowDialogAsync(new BulkWorkloadSampleCountDialog { DataContext = vm }))
            await RunImmediateAsync((int)vm.SampleCount);
    }

    /// <summary>
    /// Options come from the card fields, with a fixed 1–5 s result delay. Option fields not set
    /// here keep whatever the options type initializes them to.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartAutomateResults))]
    private Task StartAutomateResultsAsync() => RunAutomateResultsAsync(new AutomateRandomResultsScenarioOptions
    {
        PollIntervalSeconds = (double)AutomatePollIntervalSeconds,
        ResultDelayMinSeconds = 1,
        ResultDelayMaxSeconds = 5,
        MaxTotalResultSends = (int)Math.Clamp(AutomateMaxResults, 0, 5000),
        DurationMinutes = (double)AutomateDurationMinutes,
        UseSidPatternWorklistQuery = AutomateUseSidPattern,
        SampleIdPrefix = (AutomateSidPrefix ?? "").Trim(),
        SampleIdSuffix = (AutomateSidSuffix ?? "").Trim(),
        FirstSampleNumber = (long)AutomateSidFirstNumber,
        SidNumericIncrement = Math.Max(1, (int)AutomateSidIncrement),
        SidNumberPadWidth = (int)AutomateSidPadWidth,
    });

    [RelayCommand(CanExecute = nameof(CanOpenAdvancedAutomateDialog))]
    private async Task OpenAdvancedAutomateDialogAsync()
    {
        // The dialog is seeded from the card, but the options it confirms go straight to the run
        // and are not copied back into the card fields.
        var vm = new AutomateRandomResultsScenarioDialogViewModel
        {
            PollIntervalSeconds = AutomatePollIntervalSeconds,
            MaxTotalResultSends = AutomateMaxResults,
            DurationMinutes = AutomateDurationMinutes,
            UseSidPatternWorklistQuery = AutomateUseSidPattern,
            SampleIdPrefix = AutomateSidPrefix ?? "",
            SampleIdSuffix = AutomateSidSuffix ?? "",
            FirstSampleNumber = AutomateSidFirstNumber,
            SidNumericIncrement = AutomateSidIncrement,
            SidNumberPadWidth = AutomateSidPadWidth,
        };
        if (await ShowDialogAsync(new AutomateRandomResultsScenarioDialog { DataContext = vm }) && vm.ConfirmedOptions is { } o)
            await RunAutomateResultsAsync(o);
    }

    /// <summary>
    /// Interroge la worklist à chaque intervalle ; chaque nouvel échantillon reçoit, après un délai
    /// aléatoire, des résultats tirés dans les règles de la banque de résultats.
    /// </summary>
    private Task RunAutomateResultsAsync(AutomateRandomResultsScenarioOptions o) =>
        RunScenarioAsync("Résultats sur tous les tubes", false, true, "résultat(s) envoyé(s)", async ct =>
        {
            // A duration of 0 means no time limit.
            var end = o.DurationMinutes > 0 ? DateTime.Now.AddMinutes(o.DurationMinutes) : DateTime.MaxValue;
            // Sample IDs already handled in this run, so later polls that return the same orders
            // do not send results twice.
            var seen = new HashSet<string>();
            // Serializes the actual sends: samples in one chunk wait their random delays in
            // parallel, but reach the session one at a time.
            using var sendLock = new SemaphoreSlim(1);
            // Current SID number in pattern mode; it advances only once a sample with that number
            // has been found.
            long number = o.FirstSampleNumber;
            // _samples counts only samples whose results were sent, so the cap is reached by real
            // sends, not by polls.
            while (DateTime.Now < end && (o.MaxTotalResultSends == 0 || _samples < o.MaxTotalResultSends))
            {
                // Without a pattern the SID is null, and the whole worklist is queried and
                // processed.
                var sid = o.UseSidPatternWorklistQuery ? AutomateSidPatternFormatter.FormatSid(o, number) : null;
                ScenarioBusyDetail = "Interrogation de la worklist" + (sid is null ? "" : " : " + sid);
                // Pause and cancel are honoured before each query.
                await GateAsync(ct);
                // Les ordres reçus (réponse à la requête, ou poussés par le LIS) sont dans la worklist
                // de la session ; ceux d'une interrogation antérieure y sont aussi.
                if (!ConnectionWorklistTopology.AutomatePassiveWorklistDownload(_session.Config))
                    await _session.QueryWorklistAsync(sid, ct);
                // In pattern mode only entries for that exact SID count.
                var got = _session.ServerWorklist.Where(e => sid is null || e.SampleId == sid).ToList();
                // seen.Add is true only the first time a sample appears, and samples that already
                // have results in the session are skipped. Take limits the batch to the remaining
                // budget: with a cap of 24 and 20 sent, only 4 are taken, and since Take stops the
                // lazy Where, samples beyond the budget are not marked as seen.
                var fresh = got.GroupBy(e => e.SampleId)
                    .Where(g => seen.Add(g.Key) && !_session.Results.Any(r => r.SampleId == g.Key))
                    .Take(o.MaxTotalResultSends == 0 ? int.MaxValue : o.MaxTotalResultSends - _samples)
                    .ToList();
                // The batch is split into chunks of MaxConcurrentSends (at least 1), and each
                // chunk finishes before the next starts.
                foreach (var chunk in fresh.Chunk(Math.Max(1, o.MaxConcurrentSends)))
                    await Task.WhenAll(chunk.Select(async g =>
                    {
                        await DelayAsync(TimeSpan.FromSeconds(Uniform(o.ResultDelayMinSeconds, o.ResultDelayMaxSeconds)), ct);
                        await sendLock.WaitAsync(ct);
                        // One line per test code, so duplicate orders for the same test yield a
                        // single result.
                        try { await SendResultsAsync(g.DistinctBy(e => e.TestCode).ToList(), ct); }
                        finally { sendLock.Release(); }
                    }));
                // In pattern mode, a hit moves to the next number and polls again at once without
                // waiting. With first number 1 and increment 2 the SIDs go 1, 3, 5; a miss waits
                // the poll interval and retries the same number.
                if (sid is not null && got.Count > 0)
                {
                    number += o.SidNumericIncrement;
                    continue;
                }
                // The wait is either random between the min and max poll seconds or the fixed
                // interval, and never below 0.5 s.
                var poll = Math.Max(0.5, o.UseRandomPollInterval ? Uniform(o.PollIntervalMinSeconds, o.PollIntervalMaxSeconds) : o.PollIntervalSeconds);
                ScenarioBusyDetail = $"{_samples} échantillon(s) traité(s), prochaine interrogation dans {poll:0} s";
                await DelayAsync(TimeSpan.FromSeconds(poll), ct);
            }
        });

    /// <summary>Démarrer du panneau Automate : lance la carte Automate sélectionnée.</summary>
    [RelayCommand(CanExecute = nameof(CanAutomateStart))]
    private Task AutomateStartAsync() => SelectedCard switch
    {
        ScenarioCardKind.Automate => StartAutomateResultsCommand.ExecuteAsync(null),
        ScenarioCardKind.AutomateQueryOnly => StartAutomateQueryOnlyCommand.ExecuteAsync(null),
        ScenarioCardKind.AutomateCreate => StartAutomateCreateAndRespondCommand.ExecuteAsync(null),
        _ => Task.CompletedTask
    };

    /// <summary>
    /// Mirrors the CanExecute of the card's own command; non-Automate cards cannot use this button.
    /// </summary>
    private bool CanAutomateStart() => SelectedCard switch
    {
        ScenarioCardKind.Automate => CanStartAutomateResults(),
        ScenarioCardKind.AutomateQueryOnly => CanStartAutomateQueryOnly(),
        ScenarioCardKind.AutomateCreate => CanStartAutomateCreateAndRespond(),
        _ => false
    };

    [RelayCommand(CanExecute = nameof(CanStartAutomateQueryOnly))]
    private Task StartAutomateQueryOnlyAsync() => RunScenarioAsync("Interrogation seule", false, false, "analyse(s) reçue(s)", async ct =>
    {
        ScenarioBusyDetail = "Interrogation de la worklist";
        var got = await _session.QueryWorklistAsync(null, ct);
        var groups = got.GroupBy(e => e.SampleId).Select(g => $"{g.Key} ({string.Join(", ", g.Select(e => e.TestCode))})").ToList();
        _samples = groups.Count;
        _lines = got.Count;
        _extra = groups.Count == 0 ? "Aucun ordre en attente." : "Reçu : " + string.Join(" ; ", groups);
    });

    [RelayCommand(CanExecute = nameof(CanStartAutomateCreateAndRespond))]
    private Task StartAutomateCreateAndRespondAsync() => RunScenarioAsync("Créer et répondre", false, false, "résultat(s) envoyé(s)", async ct =>
    {
        var banks = new ScenarioBanksStore().GetData();
        // SIDs are "A", a timestamp to the minute, and a 3-digit index, so a count of 3 gives
        // suffixes 001–003; two runs in the same minute reuse the same SIDs.
        var stamp = DateTime.Now.ToString("yyMMddHHmm");
        for (int i = 1; i <= ClampedCreateCount; i++)
            await SendResultsAsync(MakeSample(banks, $"A{stamp}{i:D3}", banks.Tests), ct);
    });

    /// <summary>
    /// Only sets the flag: work halts at the next GateAsync call, and an in-flight publish or send
    /// completes first.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPauseScenario))]
    private void PauseScenario() => IsScenarioPaused = true;

    [RelayCommand(CanExecute = nameof(CanResumeScenario))]
    private void ResumeScenario() => IsScenarioPaused = false;

    /// <summary>Arrête le scénario en cours, quel qu'il soit.</summary>
    [RelayCommand(CanExecute = nameof(IsAnyScenarioRunning))]
    private void CancelRealisticLisSimulation() => _cts?.Cancel();

    [RelayCommand(CanExecute = nameof(IsAutomateRandomResultsRunning))]
    private void CancelAutomateRandomResults() => _cts?.Cancel();

    // ─── Scenario engine ──────────────────────────────────────────────

    private async Task RunScenarioAsync(string label, bool realistic, bool automate, string unit, Func<CancellationToken, Task> body)
    {
        // The source is published in _cts for the cancel commands and disposed when this method
        // returns.
        using var cts = _cts = new CancellationTokenSource();
        // Counters and extra text start empty for every run, which is what the completion message
        // reports.
        _samples = _lines = 0;
        _extra = "";
        ScenarioCompletionMessage = "";
        IsScenarioPaused = false;
        ScenarioBusyDetail = label;
        // The specific flags are set before IsScenarioBusy, so when the busy change re-queries
        // every command, they are already in place.
        IsRealisticLisSimulationRunning = realistic;
        IsAutomateRandomResultsRunning = automate;
        IsScenarioBusy = true;
        // "terminé" stays only if the body returns normally.
        var state = "terminé";
        try
        {
            await body(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including a cancel while paused inside GateAsync, ends as "arrêté".
            state = "arrêté";
        }
        catch (Exception ex)
        {
            // Any other failure is caught and its message shown in the banner; it is not rethrown,
            // so the UI returns to idle.
            state = $"interrompu ({ex.Message})";
        }
        // Cleared before the flags drop, so a cancel command executed after this point has nothing
        // to cancel.
        _cts = null;
        IsScenarioBusy = IsRealisticLisSimulationRunning = IsAutomateRandomResultsRunning = IsScenarioPaused = false;
        ScenarioBusyDetail = "";
        // Example: "Lot immédiat terminé à HH:mm:ss : 3 échantillon(s), 7 analyse(s) publiée(s)."
        // with any extra text appended after a space.
        ScenarioCompletionMessage = $"{label} {state} à {DateTime.Now:HH:mm:ss} : {_samples} échantillon(s), {_lines} {unit}." +
                                    (_extra.Length > 0 ? " " + _extra : "");
    }

    private async Task GateAsync(CancellationToken ct)
    {
        // Polls the pause flag every 250 ms; the token passed to Task.Delay makes a cancel during
        // the pause throw right away.
        while (IsScenarioPaused)
            await Task.Delay(250, ct);
        // Throws when cancellation was requested while not paused, so each gated step stops before
        // doing work.
        ct.ThrowIfCancellationRequested();
    }

    private async Task DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        // A zero or negative delay, e.g. when the next send time has already passed, skips waiting
        // but still passes through the gate.
        if (delay > TimeSpan.Zero)
            await Task.Delay(delay, ct);
        await GateAsync(ct);
    }

    /// <summary>
    /// Uniform value in [min, max); Uniform(60, 600) gives 60 up to just under 600, and max below
    /// min always returns min.
    /// </summary>
    private double Uniform(double min, double max) => min + _rng.NextDouble() * Math.Max(0, max - min);

    /// <summary>
    /// MakeSample returns at least one entry whenever its test list is non-empty, which sample[0]
    /// relies on.
    /// </summary>
    private async Task PublishAsync(List<WorklistEntry> sample, CancellationToken ct)
    {
        await GateAsync(ct);
        ScenarioBusyDetail = $"Échantillon {sample[0].SampleId} ({sample.Count} analyse(s))";
        await _session.PublishLisOrdersAsync(sample, ct);
        // Counted only after the session call returns, so a failed or cancelled publish is not
        // counted.
        _samples++;
        _lines += sample.Count;
    }

    private async Task SendResultsAsync(List<WorklistEntry> lines, CancellationToken ct)
    {
        var results = MakeResults(lines);
        // A sample with no matching rules is skipped before the gate and adds nothing to the
        // counts.
        if (results.Count == 0) return;
        await GateAsync(ct);
        ScenarioBusyDetail = $"Résultats de {lines[0].SampleId} ({results.Count})";
        await _session.SendResultsAsync(results, ct);
        _samples++;
        _lines += results.Count;
    }

    /// <summary>
    /// Un échantillon tiré des banques : chaque analyse est retenue avec sa proportion (%), au moins
    /// une par échantillon.
    /// </summary>
    private List<WorklistEntry> MakeSample(ScenarioBanksData b, string sid, IEnumerable<ScenarioTestItem> tests)
    {
        // Uniform pick from a list; an empty list makes the index lookup throw.
        T Pick<T>(IList<T> list) => list[_rng.Next(list.Count)];
        var all = tests.ToList();
        // Sans aucune proportion renseignée, chaque analyse compte pour 100 %.
        var noWeights = all.TrueForAll(t => t.ProportionPercent <= 0);
        // Each test is kept with probability equal to its percentage: 30 keeps it in about 30 % of
        // samples, and 100 or more keeps it always.
        var chosen = all.Where(t => _rng.NextDouble() * 100 < (noWeights ? 100 : t.ProportionPercent)).ToList();
        // Fallback so that every sample orders at least one test.
        if (chosen.Count == 0)
            chosen.Add(Pick(all));
        // One random patient per sample, shared by all of its lines.
        var (last, first, dob) = (Pick(b.LastNames), Pick(b.FirstNames), Pick(b.BirthDates));
        var (prescriber, clinical, service) = (Pick(b.Prescribers), Pick(b.ClinicalTreatments), Pick(b.Services));
        // Random six-digit number from 100000 to 999999 after "P", drawn independently of the SID.
        var pid = "P" + _rng.Next(100000, 1000000);
        var sex = _rng.Next(2) == 0 ? "M" : "F";
        // Order IDs are the SID plus a 1-based line index (sid-1, sid-2, …), and every line starts
        // with status NW.
        return chosen.Select((t, i) => new WorklistEntry
        {
            OrderId = $"{sid}-{i + 1}", SampleId = sid, PatientId = pid, PatientLastName = last,
            PatientFirstName = first, PatientDob = dob, PatientSex = sex, TestCode = t.Code, TestName = t.Name ?? "",
            Prescripteur = prescriber, ClinicalInfo = clinical, Service = service, Status = "NW",
        }).ToList();
    }

    /// <summary>
    /// Valeur uniforme dans [Min, Max] arrondie à Decimals, flag H/L/N selon la plage de référence ;
    /// une règle codée tire une valeur du catalogue des résultats codés. Sans règle, pas de résultat.
    /// </summary>
    private List<ReceivedResult> MakeResults(List<WorklistEntry> lines)
    {
        // Rules and the encoded catalog are reloaded on every call, so edits take effect on the
        // next sample.
        var rules = new ResultGenerationBankStorage().LoadRules();
        var encoded = new EncodedResultCatalogStore().GetDefinitions();
        var list = new List<ReceivedResult>();
        foreach (var e in lines)
        {
            // The first rule whose test code matches, ignoring case; lines without a rule produce
            // no result.
            var r = rules.FirstOrDefault(x => string.Equals(x.TestCode, e.TestCode, StringComparison.OrdinalIgnoreCase));
            if (r is null) continue;
            string value, flag;
            // An encoded rule with an empty catalog falls back to the numeric branch.
            if (r.Encoded && encoded.Count > 0)
            {
                // A random catalog entry is used as is, and an empty flag becomes N.
                var d = encoded[_rng.Next(encoded.Count)];
                (value, flag) = (d.Value, d.AbnormalFlag.Length > 0 ? d.AbnormalFlag : "N");
            }
            else
            {
                // Decimals are clamped to 0–10 before rounding; with Min 3.5, Max 6.1 and 1
                // decimal, a draw of 4.27 becomes "4.3", always with a dot.
                var decimals = Math.Clamp(r.Decimals, 0, 10);
                var v = Math.Round(Uniform(r.Min, r.Max), decimals);
                value = v.ToString("F" + decimals, CultureInfo.InvariantCulture);
                // The flag is computed from the rounded value, so it matches the displayed number.
                flag = RangeFlag(v, r.ReferenceRange);
            }
            // OBX set IDs number the results 1, 2, … in the order they are added, so lines skipped
            // for lack of a rule leave no gaps.
            list.Add(new ReceivedResult
            {
                OrderId = e.OrderId, SampleId = e.SampleId, PatientId = e.PatientId, PatientName = e.PatientFullName,
                ObxSetId = (list.Count + 1).ToString(CultureInfo.InvariantCulture), TestCode = e.TestCode,
                TestName = string.IsNullOrEmpty(e.TestName) ? r.TestName : e.TestName, Value = value,
                Unit = r.Unit, ReferenceRange = r.ReferenceRange, AbnormalFlag = flag,
            });
        }
        return list;
    }

    private static string RangeFlag(double v, string range)
    {
        // Only the text before the first \S\ sequence is parsed, with commas turned into dots, so
        // "3,5-6,1" reads as 3.5 to 6.1.
        var t = range.Split(@"\S\")[0].Trim().Replace(',', '.');
        // The dash search starts at index 1, so a leading minus belongs to the low bound: "-1-2"
        // splits into −1 and 2.
        var dash = t.Length > 1 ? t.IndexOf('-', 1) : -1;
        if (dash < 0
            || !double.TryParse(t[..dash], NumberStyles.Float, CultureInfo.InvariantCulture, out var low)
            || !double.TryParse(t[(dash + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var high))
            return "N";
        // Bounds are inclusive: with 3.5–6.1, the value 3.5 is N, 3.4 is L and 6.2 is H.
        return v < low ? "L" : v > high ? "H" : "N";
    }

    private static Task<bool> ShowDialogAsync(Window dialog)
    {
        // The owner is the active desktop window if there is one, otherwise the main window.
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows
            .FirstOrDefault(w => w.IsActive) ?? App.MainWindow;
        // Without any owner the dialog is not shown and false is returned, which callers treat as
        // a cancel.
        return owner is null ? Task.FromResult(false) : dialog.ShowDialog<bool>(owner);
    }

    // ─── Recipes ──────────────────────────────────────────────────────

    private readonly ScenarioRecipesStore _recipesStore = new();

    /// <summary>
    /// Keys are property names read and written by reflection, so renaming one of these properties
    /// makes older recipes' values for it skipped on load.
    /// </summary>
    private static readonly string[] RecipeKeys =
    [
        nameof(ImmediateSampleCount), nameof(SeriesFirstTube), nameof(SeriesLastTube), nameof(SeriesSampleIdPrefix),
        nameof(FlowDurationHours), nameof(FlowDurationMinutes), nameof(FlowUseFixedInterval), nameof(FlowIntervalMinutes),
        nameof(AutomatePollIntervalSeconds), nameof(AutomateMaxResults), nameof(AutomateDurationMinutes),
        nameof(AutomateCreateSampleCount), nameof(AutomateUseSidPattern), nameof(AutomateSidPrefix), nameof(AutomateSidSuffix),
        nameof(AutomateSidFirstNumber), nameof(AutomateSidIncrement), nameof(AutomateSidPadWidth),
    ];

    public ObservableCollection<ScenarioRecipeRowViewModel> Recipes { get; } = new();

    /// <summary>
    /// Appends without clearing; SaveRecipes clears first, so rows are not duplicated.
    /// </summary>
    private void LoadRecipes()
    {
        foreach (var r in _recipesStore.GetDefinitions())
            Recipes.Add(r);
    }

    /// <summary>Relit le fichier (l'autre session a pu l'écrire), remplace ou retire la recette nommée, puis l'enregistre.</summary>
    private void SaveRecipes(string name, ScenarioRecipeRowViewModel? row)
    {
        // The store is re-read before changing it, so recipes saved elsewhere since the last load
        // are kept.
        Recipes.Clear();
        LoadRecipes();
        // Names match case-sensitively, so a name differing only in case is saved as a separate
        // recipe.
        if (Recipes.FirstOrDefault(r => r.Name == name) is { } old)
            Recipes.Remove(old);
        // A new or replaced recipe goes to the end of the list, and the whole list is written
        // back.
        if (row != null) Recipes.Add(row);
        _recipesStore.SaveDefinitions(Recipes.ToList());
    }

    [RelayCommand]
    private void SaveRecipe()
    {
        // The name is trimmed, so a name made only of spaces is rejected as empty.
        var name = (NewRecipeName ?? "").Trim();
        if (name.Length == 0)
        {
            ToastNotificationManager.Warning("Recettes", "Indiquez un nom de recette.");
            return;
        }
        var row = new ScenarioRecipeRowViewModel
        {
            Name = name,
            SavedAt = DateTime.Now,
            Values = RecipeKeys.ToDictionary(k => k, k => JsonSerializer.SerializeToElement(GetType().GetProperty(k)!.GetValue(this))),
        };
        SaveRecipes(name, row);
        // The new row is selected so that Load and Delete act on it right away.
        SelectedRecipe = row;
        NewRecipeName = "";
        ToastNotificationManager.Success("Recettes", $"Recette « {name} » enregistrée.");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedRecipe))]
    private void LoadRecipe()
    {
        // Each value is deserialized to the property's own type and assigned through its setter,
        // which raises the usual change notifications so the summaries update; unknown or
        // read-only keys are skipped.
        foreach (var (key, value) in SelectedRecipe!.Values)
            if (GetType().GetProperty(key) is { CanWrite: true } p)
                p.SetValue(this, value.Deserialize(p.PropertyType));
        ToastNotificationManager.Info($"Recette « {SelectedRecipe.Name} » chargée.");
    }

    [RelayCommand(CanExecute = nameof(HasSelectedRecipe))]
    private async Task DeleteRecipeAsync()
    {
        // The row is captured before the confirmation, and the selection is cleared before saving
        // so Load and Delete disable at once.
        var row = SelectedRecipe!;
        if (!await UiDialogs.ConfirmAsync("Supprimer la recette", $"Supprimer la recette « {row.Name} » ?"))
            return;
        SelectedRecipe = null;
        // Deletion goes by name against a fresh read of the store.
        SaveRecipes(row.Name, null);
    }
}
