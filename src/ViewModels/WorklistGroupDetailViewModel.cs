/*
 * Shows one sample's worklist group: the patient and sample header, its test rows, and any results
 * received for it, with an edit mode for rows that can be resent. With a session, the rows are a
 * live, filtered view of the session's server worklist, rebuilt whenever an entry for this sample
 * is added or removed. Without a session, the rows are the group's own entries. Every header
 * property is computed from the first row on each read, so row changes only have to raise
 * notifications. The commands step through the edit cycle: start, add a test, cancel, or send and
 * leave edit mode.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Models;

namespace JalriRel.ViewModels;

/// <summary>
/// Détail d’un groupe de prélèvement : patient / contexte + tests (+ résultats reçus optionnels).
/// </summary>
public partial class WorklistGroupDetailViewModel : ObservableObject
{
    /// <summary>
    /// When null, the rows come from Group.Entries with no live updates, and the add-test, cancel
    /// and send actions are unavailable.
    /// </summary>
    private readonly SessionViewModel? _session;
    /// <summary>
    /// Taken once from the group and never updated, so the server worklist is always filtered by
    /// the sample ID the view opened with, even if a row's SampleId is later edited.
    /// </summary>
    private readonly string _sampleId;

    /// <summary>Vraie uniquement pour un onglet « Worklist serveur » (ligne non validée ou nouvelle ligne) — pas pour les onglets tests déjà validés.</summary>
    [ObservableProperty]
    private bool _allowOmlEdit;

    /// <summary>
    /// Set only by the commands; the button visibility flags and the command availability depend on
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool _isEditingMode;

    public WorklistGroupDetailViewModel(
        WorklistGroup group,
        IReadOnlyList<ReceivedResult> results,
        bool allowOmlEdit,
        SessionViewModel? sessionForLiveRows = null)
    {
        // _allowOmlEdit is assigned to the backing field rather than the generated property, so
        // OnAllowOmlEditChanged does not run during construction.
        Group = group;
        Results = results;
        _allowOmlEdit = allowOmlEdit;
        _session = sessionForLiveRows;
        _sampleId = group.SampleId;

        // _session and _sampleId must be set before the subscription and the first sync, because
        // both read them.
        if (_session != null)
            _session.ServerWorklist.CollectionChanged += OnServerWorklistChanged;

        SyncEditableRowsFromServer();
    }

    /// <summary>Se détache du <see cref="SessionViewModel.ServerWorklist"/> (changement d’onglet).</summary>
    public void DetachFromSession()
    {
        // Without a session no worklist handler was attached; the row handlers are removed in
        // both cases. Call this before dropping the view model, or the server worklist or the
        // group's entries keep it alive and it keeps reacting to changes.
        if (_session != null)
            _session.ServerWorklist.CollectionChanged -= OnServerWorklistChanged;
        foreach (var row in EditableRows)
            row.PropertyChanged -= OnEditableRowPropertyChanged;
    }

    private void OnServerWorklistChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // The rows are rebuilt only on a reset, or when an added or removed entry has this sample
        // ID; a Replace sets both lists, so a match on either side triggers a rebuild. Adding an
        // entry for another sample leaves the rows untouched.
        var need = e.Action == NotifyCollectionChangedAction.Reset;
        if (e.NewItems != null)
            need |= e.NewItems.Cast<WorklistEntry>().Any(SameSampleRow);
        if (e.OldItems != null)
            need |= e.OldItems.Cast<WorklistEntry>().Any(SameSampleRow);
        if (need)
            SyncEditableRowsFromServer();
    }

    /// <summary>
    /// Compares without regard to case, so an entry with "ab12" matches a sample ID of "AB12".
    /// </summary>
    private bool SameSampleRow(WorklistEntry x) =>
        string.Equals(x.SampleId, _sampleId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Always a full rebuild. Handlers are removed from the old rows first so that repeated syncs
    /// never leave an entry with two subscriptions.
    /// </summary>
    private void SyncEditableRowsFromServer()
    {
        foreach (var row in EditableRows)
            row.PropertyChanged -= OnEditableRowPropertyChanged;
        EditableRows.Clear();

        if (_session == null)
        {
            foreach (var e in Group.Entries)
            {
                EditableRows.Add(e);
                e.PropertyChanged += OnEditableRowPropertyChanged;
            }
        }
        else
        {
            // Uses the same case-insensitive match as SameSampleRow, sorted by OrderId ignoring
            // case, so EditableFirst is the row with the lowest order ID.
            foreach (var row in _session.ServerWorklist
                         .Where(x => string.Equals(x.SampleId, _sampleId, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(x => x.OrderId, StringComparer.OrdinalIgnoreCase))
            {
                EditableRows.Add(row);
                row.PropertyChanged += OnEditableRowPropertyChanged;
            }
        }

        // EditableFirst may have changed or become null, so every header binding is refreshed.
        RefreshHeaderFromRows();
    }

    private void OnEditableRowPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A change to one of these properties on any row refreshes the header, even though the
        // header reads only the first row. Any other property name is ignored.
        switch (e.PropertyName)
        {
            case nameof(WorklistEntry.PatientLastName):
            case nameof(WorklistEntry.PatientFirstName):
            case nameof(WorklistEntry.PatientId):
            case nameof(WorklistEntry.PatientDob):
            case nameof(WorklistEntry.PatientSex):
            case nameof(WorklistEntry.PatientMaidenName):
            case nameof(WorklistEntry.SampleId):
            case nameof(WorklistEntry.Priority):
            case nameof(WorklistEntry.TestCode):
            case nameof(WorklistEntry.TestName):
            case nameof(WorklistEntry.SpecimenType):
            case nameof(WorklistEntry.Prescripteur):
            case nameof(WorklistEntry.ClinicalInfo):
            case nameof(WorklistEntry.Service):
            case nameof(WorklistEntry.OrderId):
            case nameof(WorklistEntry.Status):
                RefreshHeaderFromRows();
                break;
        }
    }

    private void RefreshHeaderFromRows()
    {
        // No header value is cached; these notifications make bindings call the getters again, and
        // the getters read EditableFirst.
        OnPropertyChanged(nameof(EditableFirst));
        OnPropertyChanged(nameof(PatientLastName));
        OnPropertyChanged(nameof(PatientFirstName));
        OnPropertyChanged(nameof(PatientMaidenName));
        OnPropertyChanged(nameof(PatientSex));
        OnPropertyChanged(nameof(PatientId));
        OnPropertyChanged(nameof(PatientFullName));
        OnPropertyChanged(nameof(PatientDobFormatted));
        OnPropertyChanged(nameof(Service));
        OnPropertyChanged(nameof(Prescripteur));
        OnPropertyChanged(nameof(ClinicalInfo));
        OnPropertyChanged(nameof(HasContextInfo));
        OnPropertyChanged(nameof(ShowClinicalReadOnly));
        OnPropertyChanged(nameof(SampleId));
        OnPropertyChanged(nameof(SpecimenType));
        OnPropertyChanged(nameof(SpecimenTypeLabel));
        OnPropertyChanged(nameof(Priority));
        OnPropertyChanged(nameof(PriorityLabel));
        OnPropertyChanged(nameof(PriorityColor));
    }

    public WorklistGroup Group { get; }
    public IReadOnlyList<ReceivedResult> Results { get; }
    /// <summary>
    /// Results is fixed at construction, so HasResults never raises a change notification.
    /// </summary>
    public bool HasResults => Results.Count > 0;

    public bool HasContextInfo =>
        !string.IsNullOrWhiteSpace(Service) ||
        !string.IsNullOrWhiteSpace(Prescripteur) ||
        !string.IsNullOrWhiteSpace(ClinicalInfo);

    /// <summary>
    /// Raised again by both RefreshHeaderFromRows and OnIsEditingModeChanged, because it depends on
    /// row values and on the mode.
    /// </summary>
    public bool ShowClinicalReadOnly => HasContextInfo && !IsEditingMode;
    public bool ShowClinicalEditPanel => AllowOmlEdit && IsEditingMode;
    public bool ShowAddTestButton => AllowOmlEdit && IsEditingMode && _session != null;

    public ObservableCollection<WorklistEntry> EditableRows { get; } = new();

    public WorklistEntry? EditableFirst => EditableRows.FirstOrDefault();

    /// <summary>
    /// With no rows, the ID, full name, sample ID, specimen and priority fall back to the group's
    /// values, while the other fields fall back to an empty string.
    /// </summary>
    public string PatientId => EditableFirst?.PatientId ?? Group.PatientId;
    public string PatientLastName => EditableFirst?.PatientLastName ?? string.Empty;
    public string PatientFirstName => EditableFirst?.PatientFirstName ?? string.Empty;
    public string PatientMaidenName => EditableFirst?.PatientMaidenName ?? string.Empty;
    public string PatientSex => EditableFirst?.PatientSex ?? string.Empty;
    public string PatientFullName => EditableFirst?.PatientFullName ?? Group.PatientFullName;
    public string PatientDobFormatted
    {
        get
        {
            var d = EditableFirst?.PatientDob ?? string.Empty;
            // Only an 8-character value is reordered: "19840315" becomes "15/03/1984". Any other
            // length, including empty, is shown unchanged.
            return d.Length == 8 ? $"{d[6..8]}/{d[4..6]}/{d[..4]}" : d;
        }
    }
    public string Service => EditableFirst?.Service ?? string.Empty;
    public string Prescripteur => EditableFirst?.Prescripteur ?? string.Empty;
    public string ClinicalInfo => EditableFirst?.ClinicalInfo ?? string.Empty;
    public string SampleId => EditableFirst?.SampleId ?? Group.SampleId;
    public string SpecimenType => EditableFirst?.SpecimenType ?? Group.SpecimenType;
    public string Priority => EditableFirst?.Priority ?? Group.Priority;

    /// <summary>
    /// The match is exact and case-sensitive, so "u", an empty string or an unknown code all give
    /// "Routine".
    /// </summary>
    public string PriorityLabel => Priority switch
    {
        "U" => "URGENT",
        "S" => "STAT",
        "A" => "ASAP",
        "T" => "CRITIQUE",
        _ => "Routine"
    };

    /// <summary>
    /// Uses the same codes as PriorityLabel; "U" and "S" share one color.
    /// </summary>
    public string PriorityColor => Priority switch
    {
        "U" or "S" => "#DC2626",
        "A" => "#D97706",
        "T" => "#7C3AED",
        _ => "#6B7280"
    };

    /// <summary>
    /// Unknown codes are shown as the raw code.
    /// </summary>
    public string SpecimenTypeLabel => SpecimenType switch
    {
        "BLD" => "Sang total",
        "SER" => "Sérum",
        "PLM" => "Plasma",
        "URI" => "Urine",
        "STL" => "Selles",
        "CSF" => "LCR",
        _ => SpecimenType
    };

    [RelayCommand(CanExecute = nameof(CanStartEdit))]
    private void StartEdit() => IsEditingMode = true;

    private bool CanStartEdit() => AllowOmlEdit && !IsEditingMode;

    /// <summary>
    /// Only leaves edit mode; values already changed on the shared row objects stay as they are.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancelEdit))]
    private void CancelEdit() => IsEditingMode = false;

    private bool CanCancelEdit() => ShowCancelEditButton;

    /// <summary>
    /// Any entry the session adds to ServerWorklist with this sample ID is picked up by
    /// OnServerWorklistChanged, which rebuilds the rows.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddTest))]
    private void AddTest() => _session?.AddTestLineToSameSample(_sampleId);

    private bool CanAddTest() => ShowAddTestButton;

    [RelayCommand(CanExecute = nameof(CanTerminateAndSend))]
    private async Task TerminateAndSendOmlAsync()
    {
        // Normally unreachable, since the CanExecute check requires a session.
        if (_session == null) return;
        await _session.SendOmlForSampleAsync(_sampleId);
        // Edit mode ends only after the send completes; if it throws, the view stays in edit mode.
        IsEditingMode = false;
    }

    private bool CanTerminateAndSend() => ShowTerminateSendButton;

    public bool ShowStartEditButton => AllowOmlEdit && !IsEditingMode;
    /// <summary>
    /// The cancel and send buttons share the same condition: both need a session.
    /// </summary>
    public bool ShowCancelEditButton => AllowOmlEdit && IsEditingMode && _session != null;
    public bool ShowTerminateSendButton => AllowOmlEdit && IsEditingMode && _session != null;

    /// <summary>
    /// The Show* flags and CanExecute checks are computed properties, so they must be notified by
    /// hand whenever their inputs change.
    /// </summary>
    partial void OnAllowOmlEditChanged(bool value)
    {
        StartEditCommand.NotifyCanExecuteChanged();
        CancelEditCommand.NotifyCanExecuteChanged();
        TerminateAndSendOmlCommand.NotifyCanExecuteChanged();
        AddTestCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowStartEditButton));
        OnPropertyChanged(nameof(ShowCancelEditButton));
        OnPropertyChanged(nameof(ShowTerminateSendButton));
        OnPropertyChanged(nameof(ShowAddTestButton));
        OnPropertyChanged(nameof(ShowClinicalEditPanel));
    }

    /// <summary>
    /// Also refreshes ShowClinicalReadOnly, which depends on the mode but not on AllowOmlEdit.
    /// </summary>
    partial void OnIsEditingModeChanged(bool value)
    {
        StartEditCommand.NotifyCanExecuteChanged();
        CancelEditCommand.NotifyCanExecuteChanged();
        TerminateAndSendOmlCommand.NotifyCanExecuteChanged();
        AddTestCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowStartEditButton));
        OnPropertyChanged(nameof(ShowCancelEditButton));
        OnPropertyChanged(nameof(ShowTerminateSendButton));
        OnPropertyChanged(nameof(ShowAddTestButton));
        OnPropertyChanged(nameof(ShowClinicalReadOnly));
        OnPropertyChanged(nameof(ShowClinicalEditPanel));
    }
}
