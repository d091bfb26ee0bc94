using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Models;

namespace JalriRel.ViewModels;

/// <summary>Scenarios workspace: four-tile picker, detail panel, completion banner, recipe library.</summary>
public partial class ScenariosViewModel : ViewModelBase
{
    /// <summary>Sample flow interval between injections in minutes when <see cref="FlowUseFixedInterval"/> is true; rounded to match sim integer minutes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FlowSummary))]
    private decimal _flowIntervalMinutes = 3;
    /// <summary>
    /// Repeats the notification from the attribute above, so FlowSummary may get two change events
    /// per edit; the summary getter must tolerate repeated reads.
    /// </summary>
    partial void OnFlowIntervalMinutesChanged(decimal value) => OnPropertyChanged(nameof(FlowSummary));

    /// <summary>LIS poll interval (seconds) during <see cref="AutomateResultsAcrossAllTubesAsync"/>. Lower = faster discovery, higher LIS query traffic.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomateSummary))]
    private decimal _automatePollIntervalSeconds = 5;
    partial void OnAutomatePollIntervalSecondsChanged(decimal value) => OnPropertyChanged(nameof(AutomateSummary));

    /// <summary>Bump to allow many samples as tubes appear; hard-capped in code to avoid accidental floods.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomateSummary))]
    private decimal _automateMaxResults = 24;
    partial void OnAutomateMaxResultsChanged(decimal value) => OnPropertyChanged(nameof(AutomateSummary));

    /// <summary>0 = only stop on max results / Cancel. N &gt; 0 = run at most N minutes total.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomateSummary))]
    private decimal _automateDurationMinutes = 0;
    partial void OnAutomateDurationMinutesChanged(decimal value) => OnPropertyChanged(nameof(AutomateSummary));

    /// <summary>How many distinct samples the Create workflow sends (1–200).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AutomateCreateSummary))]
    private decimal _automateCreateSampleCount = 3;

    /// <summary>Same rules as Realistic: per-tube SID numbers &gt; 0 and within count, or leave Off for --- display only.</summary>
    [ObservableProperty]
    private bool _automateUseSidPattern;

    /// <summary>
    /// NotNull lets callers treat the prefix as non-null; the field starts as an empty string.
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
    /// Zero is the default width.
    /// </summary>
    [ObservableProperty]
    private decimal _automateSidPadWidth;

    /// <summary>Which tile's detail panel is shown. Clicking a tile expands its panel inline beneath the tiles.</summary>
    [ObservableProperty]
    private ScenarioCardKind _selectedCard = ScenarioCardKind.Immediate;

    /// <summary>Immediate: SIDs start at 10001 and increment from <see cref="ImmediateSampleCount"/> (MedProtocol dispense range).</summary>
    [ObservableProperty]
    private decimal _immediateSampleCount = 3;

    /// <summary>
    /// When On: after each delivery, <c>POST /externalapi/v1.3/SampleProcessingResult</c> and on
    /// <c>Acknowledged</c>, confirm via <c>SampleStatus/GetSampleStatus</c> (Intero Bench LIS worklist upload).
    /// </summary>
    [ObservableProperty]
    private bool _isLisWorklistUploadDelivery;
    /// <summary>
    /// ImmediateSummary reflects the upload mode, so toggling it must refresh the summary.
    /// </summary>
    partial void OnIsLisWorklistUploadDeliveryChanged(bool value) => OnPropertyChanged(nameof(ImmediateSummary));

    /// <summary>Series: fixed SIDs in one tube, step defaults to 1; per-row SIDs may still differ (e.g. 1–5 ascending or a custom block such as 3,5,561,7,9).</summary>
    [ObservableProperty]
    private decimal _seriesFirstTube = 1;
    /// <summary>
    /// First and last tube together define the series range shown in SeriesSummary, so each change
    /// refreshes it.
    /// </summary>
    partial void OnSeriesFirstTubeChanged(decimal value) => OnPropertyChanged(nameof(SeriesSummary));

    [ObservableProperty]
    private decimal _seriesLastTube = 15;
    partial void OnSeriesLastTubeChanged(decimal value) => OnPropertyChanged(nameof(SeriesSummary));

    [ObservableProperty]
    [NotNull]
    private string? _seriesSampleIdPrefix = "";
    /// <summary>
    /// The prefix appears in the summary's sample IDs, so editing it refreshes SeriesSummary.
    /// </summary>
    partial void OnSeriesSampleIdPrefixChanged(string value) => OnPropertyChanged(nameof(SeriesSummary));

    /// <summary>Flow: shorter run for Start/Cancel / Stop / Resume demos (default 2 h).</summary>
    [ObservableProperty]
    private decimal _flowDurationHours = 2;
    /// <summary>
    /// Hours and minutes together give the flow length, e.g. 2 h + 30 min = 150 minutes, so either
    /// change refreshes FlowSummary.
    /// </summary>
    partial void OnFlowDurationHoursChanged(decimal value) => OnPropertyChanged(nameof(FlowSummary));

    [ObservableProperty]
    private decimal _flowDurationMinutes;
    partial void OnFlowDurationMinutesChanged(decimal value) => OnPropertyChanged(nameof(FlowSummary));

    /// <summary>Off = Realistic-style variable timing (20–60s delivery + 60–600s gap, at least one run every hour). On = fixed interval - use for short demos.</summary>
    [ObservableProperty]
    private bool _flowUseFixedInterval;
    /// <summary>
    /// Switching between fixed and variable timing changes how FlowSummary describes the run.
    /// </summary>
    partial void OnFlowUseFixedIntervalChanged(bool value) => OnPropertyChanged(nameof(FlowSummary));

    partial void OnImmediateSampleCountChanged(decimal value) => OnPropertyChanged(nameof(ImmediateSummary));

    /// <summary>
    /// Any new Start or Open-dialog command that must be disabled while a scenario runs needs its
    /// own NotifyCanExecuteChangedFor entry here, or its button stays enabled until something else
    /// refreshes it.
    /// </summary>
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
    /// The attribute list above already raises these notifications; raising them again here only
    /// repeats change events, and NotifyAllScenarioCommands also refreshes any command not listed
    /// in the attributes.
    /// </summary>
    partial void OnIsScenarioBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCompletionBanner));
        OnPropertyChanged(nameof(ScenarioBusyDisplayText));
        NotifyAllScenarioCommands();
    }

    /// <summary>Timestamp + status of the last completed automated call (shown in the completion banner).</summary>
    [ObservableProperty]
    [NotNull]
    [NotifyPropertyChangedFor(nameof(ShowCompletionBanner))]
    private string? _scenarioCompletionMessage;
    /// <summary>
    /// Repeats the attribute's notification; the banner shows once a completion message is set.
    /// </summary>
    partial void OnScenarioCompletionMessageChanged(string value) => OnPropertyChanged(nameof(ShowCompletionBanner));

    /// <summary>
    /// Changes here refresh Stop, Pause and Resume visibility and their commands, because all three
    /// depend on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRealisticLisStopButton))]
    [NotifyPropertyChangedFor(nameof(ShowPauseScenarioButton))]
    [NotifyPropertyChangedFor(nameof(ShowResumeScenarioButton))]
    [NotifyCanExecuteChangedFor(nameof(CancelRealisticLisSimulationCommand))]
    [NotifyCanExecuteChangedFor(nameof(PauseScenarioCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResumeScenarioCommand))]
    private bool _isRealisticLisSimulationRunning;
    /// <summary>Stop-all button visible when ANY scenario is running or queued (broadened beyond Realistic-only).</summary>
    [SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0034:Direct field reference to [ObservableProperty] backing field", Justification = "Reads backing field during generated property setter.")]
    public bool ShowRealisticLisStopButton =>
        IsRealisticLisSimulationRunning || IsScenarioBusy || IsAutomateRandomResultsRunning;

    /// <summary>
    /// Also refreshes ScenarioBusyDisplayText, since this flag alone can make the pill show a
    /// running label.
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
    partial void OnIsAutomateRandomResultsRunningChanged(bool value) => OnPropertyChanged(nameof(ScenarioBusyDisplayText));

    /// <summary>
    /// Pause and Resume are mutually exclusive views of this one flag, so both buttons and both
    /// commands are refreshed together.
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

    [ObservableProperty]
    [NotNull]
    [NotifyPropertyChangedFor(nameof(ScenarioBusyDisplayText))]
    private string? _scenarioBusyDetail = "";
    /// <summary>
    /// Any detail change must refresh the pill text, because the text is computed and never stored.
    /// </summary>
    partial void OnScenarioBusyDetailChanged(string value) => OnPropertyChanged(nameof(ScenarioBusyDisplayText));

    /// <summary>Busy status for the toolbar pill, e.g. <c>Queued - POST to tube 5 (job running)</c>. Paused runs show a Paused label.</summary>
    [SuppressMessage("CommunityToolkit.Mvvm.SourceGenerators.ObservablePropertyGenerator", "MVVMTK0034:Direct field reference to [ObservableProperty] backing field", Justification = "Reads backing fields during generated property getter.")]
    public string ScenarioBusyDisplayText
    {
        get
        {
            if (IsRealisticLisSimulationRunning || IsScenarioBusy || IsAutomateRandomResultsRunning)
            {
                // A null detail is treated as empty here, so the label falls back to "Running…"
                // rather than throwing on Trim.
                var d = (ScenarioBusyDetail ?? "").Trim();
                // Only reached for unexpected busy flags with no detail; avoids a redundant "Running - Running…"
                var baseLabel = d.Length == 0
                    ? "Running…"
                    : "Running - " + d;
                // The Paused prefix wraps the running label instead of replacing it, so the user
                // still sees which job is paused, e.g. "Paused - Running - POST to tube 5".
                return IsScenarioPaused ? "Paused - " + baseLabel : baseLabel;
            }

            // An empty string when nothing is running or queued lets the toolbar pill show no
            // text.
            return "";
        }
    }

    /// <summary>
    /// Load and Delete act on the selected row, so their enabled state follows this selection.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadRecipeCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteRecipeCommand))]
    private ScenarioRecipeRowViewModel? _selectedRecipe;

    /// <summary>
    /// NotNull lets callers treat the name as non-null even though the field starts without a
    /// value.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private string? _newRecipeName;

    /// <summary>
    /// Every tile-dependent property is raised by hand because SelectedCard has no
    /// NotifyPropertyChangedFor attributes; a new Is…Selected or panel property must be added to
    /// this list or its binding goes stale.
    /// </summary>
    partial void OnSelectedCardChanged(ScenarioCardKind value)
    {
        OnPropertyChanged(nameof(IsImmediateSelected));
        OnPropertyChanged(nameof(IsSeriesSelected));
        OnPropertyChanged(nameof(IsFlowSelected));
        OnPropertyChanged(nameof(IsAutomateSelected));
        OnPropertyChanged(nameof(IsAutomateQueryOnlySelected));
        OnPropertyChanged(nameof(IsAutomateCreateSelected));
        OnPropertyChanged(nameof(ShowAutomateDetailPanel));
        OnPropertyChanged(nameof(ShowDetailPanel));
        OnPropertyChanged(nameof(DetailPanelTitle));
        OnPropertyChanged(nameof(AutomateSummary));
        OnPropertyChanged(nameof(AutomateCreateSummary));
        // The context banner depends on which tile is selected, so it is rebuilt on every tile
        // change.
        RefreshContextBanner();
        // The advanced Automate dialog's CanExecute depends on the selected tile as well as on
        // IsScenarioBusy, so it must be re-queried here.
        OpenAdvancedAutomateDialogCommand.NotifyCanExecuteChanged();
    }
}
