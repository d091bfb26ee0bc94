using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Models;
using JalriRel.Services;
using Avalonia.Threading;

namespace JalriRel.ViewModels;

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

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBulkAutoSendHint))]
    [NotifyPropertyChangedFor(nameof(ImmediateSummary))]
    [NotifyPropertyChangedFor(nameof(SeriesSummary))]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private bool _isLisWorklistUploadDelivery;

    /// <summary>
    /// Peer state and the context labels below are plain display values with no linked
    /// notifications; whatever sets them keeps them matching.
    /// </summary>
    [ObservableProperty] private bool _isPeerConnected;
    /// <summary>One-line mode/protocol/worklist/peer context under the title.</summary>
    [ObservableProperty] private string _contextModeLabel = "Protocol: Host Query (ASTM E1394)";
    [ObservableProperty] private string _contextProtocolLabel = "—";
    [ObservableProperty] private string _contextWorklistLabel = "Worklist: —";
    [ObservableProperty] private string _contextPeerLabel = "Not connected";
    [ObservableProperty] private string _contextActionHint = "Connect to a Lis Analyzer runtime to send Results.";
    [ObservableProperty] private bool _showContextActionHint = true;
    [ObservableProperty] private string _scenarioBanksSummary = "Scenario banks ready";
    [ObservableProperty] private string _resultsBankSummary = "Results bank ready";

    /// <summary>
    /// Readiness of the scenario banks gates the three bulk start commands and create-and-respond;
    /// results-bank readiness below gates the results-based Automate commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartImmediateBatchCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartNumberedSeriesCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartTimedFlowCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateCreateAndRespondCommand))]
    private bool _scenarioBanksReady = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateResultsCommand))]
    [NotifyCanExecuteChangedFor(nameof(StartAutomateCreateAndRespondCommand))]
    private bool _resultsBankReady = true;

    [ObservableProperty] private int _dataSetsTabIndex;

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
    /// Keeps card choice and delivery mode consistent: a bulk auto-send card clears LIS worklist
    /// upload delivery, and an Automate card clears the Automate connection flag. Every start
    /// command's CanExecute depends on the selected card, so all are re-queried here, not only
    /// those listed in the attributes.
    /// </summary>
    partial void OnSelectedCardChanged(ScenarioCardKind value)
    {
        // This and the delivery-mode handler each switch the other side off, so the two settings
        // never stay set together; each write changes the value, so the mutual updates stop after
        // one round.
        if (IsLisWorklistUploadDelivery && ScenarioCards.IsBulkAutoSendCard(value))
            IsLisWorklistUploadDelivery = false;

        if (ScenarioCards.IsAutomateCard(value))
            IsAutomateConnection = false;

        // Query-only has no detail actions of its own, so leftover choices from another card are
        // cleared.
        if (value == ScenarioCardKind.QueryOnly)
            ResetDetailActionsToDefault();

        StartImmediateBatchCommand.NotifyCanExecuteChanged();
        StartNumberedSeriesCommand.NotifyCanExecuteChanged();
        StartTimedFlowCommand.NotifyCanExecuteChanged();
        AutomateStartCommand.NotifyCanExecuteChanged();
        StartAutomateResultsCommand.NotifyCanExecuteChanged();
        StartAutomateQueryOnlyCommand.NotifyCanExecuteChanged();
        StartAutomateCreateAndRespondCommand.NotifyCanExecuteChanged();
        OpenAdvancedAutomateDialogCommand.NotifyCanExecuteChanged();
        // These names are also raised by the attributes on the selected card; raising them again
        // is harmless, because bindings simply re-read the value.
        Notify(nameof(IsImmediateSelected), nameof(IsSeriesSelected), nameof(IsFlowSelected),
            nameof(IsAutomateSelected), nameof(IsAutomateQueryOnlySelected), nameof(IsAutomateCreateSelected), nameof(ShowAutomateDetailPanel), nameof(ShowDetailPanel),
            nameof(DetailPanelTitle), nameof(AutomateSummary));
    }

    /// <summary>
    /// Turning worklist upload delivery on while a bulk auto-send card is selected moves the
    /// selection to Automate query-only, since the bulk cards cannot be used with that delivery.
    /// </summary>
    partial void OnIsLisWorklistUploadDeliveryChanged(bool value)
    {
        if (value && SelectedCard.IsBulkAutoSendCard())
            SelectedCard = ScenarioCardKind.AutomateQueryOnly;

        Notify(nameof(ShowBulkAutoSendHint), nameof(ImmediateSummary), nameof(SeriesSummary), nameof(FlowSummary));
    }

    // ─── Immediate inputs ─────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImmediateSummary))]
    private decimal _immediateSampleCount;

    /// <summary>
    /// The summary is already raised by the attribute above; this handler raises it a second time,
    /// which is harmless.
    /// </summary>
    partial void OnImmediateSampleCountChanged(decimal value) => Notify(nameof(ImmediateSummary));

    // ─── Series inputs ────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SeriesSummary))]
    private decimal _seriesFirstTube;

    partial void OnSeriesFirstTubeChanged(decimal value) => Notify(nameof(SeriesSummary));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SeriesSummary))]
    private decimal _seriesLastTube;

    partial void OnSeriesLastTubeChanged(decimal value) => Notify(nameof(SeriesSummary));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SeriesSummary))]
    private string _seriesSampleIdPrefix = "";

    partial void OnSeriesSampleIdPrefixChanged(string value) => Notify(nameof(SeriesSummary));

    // ─── Timed flow inputs ────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private decimal _flowDurationHours;

    partial void OnFlowDurationHoursChanged(decimal value) => Notify(nameof(FlowSummary));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private decimal _flowDurationMinutes;

    partial void OnFlowDurationMinutesChanged(decimal value) => Notify(nameof(FlowSummary));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private bool _flowUseFixedInterval;

    partial void OnFlowUseFixedIntervalChanged(bool value) => Notify(nameof(FlowSummary));
}
