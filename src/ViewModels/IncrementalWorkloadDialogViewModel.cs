/*
 * Collects a tube range, sample and patient ID prefixes and suffixes, a patient identity mode and
 * a list of tests. Confirm validates them, stores the result in ConfirmedOptions and closes the
 * dialog window with true. Cancel clears ConfirmedOptions and closes it with false, so the caller
 * reads ConfirmedOptions after the dialog returns. The test list is seeded with one blank row and
 * refilled with one if the last row is removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Localization;
using JalriRel.Models;

namespace JalriRel.ViewModels;

/// <summary>Dialogue de configuration de la charge incrémentielle (plusieurs analyses par tube).</summary>
public partial class IncrementalWorkloadDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Null until Confirm passes validation, and reset to null by Cancel.
    /// </summary>
    public IncrementalWorkloadOptions? ConfirmedOptions { get; private set; }

    /// <summary>
    /// Held as decimal, but Confirm truncates it to int, so 3.7 becomes 3.
    /// </summary>
    [ObservableProperty] private decimal _firstTube = 1;
    [ObservableProperty] private decimal _lastTube = 10;

    [ObservableProperty] private string _sampleIdPrefix = string.Empty;
    [ObservableProperty] private string _sampleIdSuffix = string.Empty;
    [ObservableProperty] private string _patientIdPrefix = string.Empty;
    [ObservableProperty] private string _patientIdSuffix = string.Empty;

    [ObservableProperty] private bool _randomPatientFromBank = true;
    [ObservableProperty] private string _fixedLastName = string.Empty;
    [ObservableProperty] private string _fixedFirstName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasValidationMessage))]
    private string _validationMessage = string.Empty;

    public ObservableCollection<ScenarioTestRowViewModel> Tests { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveTestCommand))]
    private ScenarioTestRowViewModel? _selectedTest;

    public IncrementalWorkloadDialogViewModel()
    {
        // Starts the grid with one editable row.
        Tests.Add(new ScenarioTestRowViewModel(string.Empty, string.Empty));
    }

    public bool HasValidationMessage => !string.IsNullOrEmpty(ValidationMessage);
    public bool ShowFixedIdentityFields => !RandomPatientFromBank;
    public bool UseScenarioBankNames => RandomPatientFromBank;
    public bool UseFixedIdentityNames => !RandomPatientFromBank;

    /// <summary>
    /// The three derived flags depend only on RandomPatientFromBank, so they must be re-announced
    /// here or bound fields would not toggle.
    /// </summary>
    partial void OnRandomPatientFromBankChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowFixedIdentityFields));
        OnPropertyChanged(nameof(UseScenarioBankNames));
        OnPropertyChanged(nameof(UseFixedIdentityNames));
    }

    [RelayCommand]
    private void AddTest()
    {
        Tests.Add(new ScenarioTestRowViewModel(string.Empty, string.Empty));
    }

    [RelayCommand(CanExecute = nameof(CanRemoveTest))]
    private void RemoveTest()
    {
        if (SelectedTest is null) return;
        Tests.Remove(SelectedTest);
        // Clearing the selection also re-evaluates RemoveTestCommand's CanExecute, which disables
        // removal until another row is picked.
        SelectedTest = null;
        // Keeps at least one row so the user always has a line to fill in.
        if (Tests.Count == 0)
            Tests.Add(new ScenarioTestRowViewModel(string.Empty, string.Empty));
    }

    private bool CanRemoveTest() => SelectedTest is not null;

    [RelayCommand]
    private void Confirm(object? parameter)
    {
        // The dialog Window must be passed as the command parameter; without it, nothing happens,
        // not even validation.
        if (parameter is not Window window) return;

        ValidationMessage = string.Empty;
        int first = (int)FirstTube;
        int last = (int)LastTube;
        // Each bound is clamped into 1..5000 before comparison, so first 0 and last 6000 become 1
        // and 5000.
        if (first < 1) first = 1;
        if (last < 1) last = 1;
        if (first > 5000) first = 5000;
        if (last > 5000) last = 5000;
        if (last < first)
        {
            ValidationMessage = "Le dernier tube doit être supérieur ou égal au premier.";
            return;
        }
        if ((last - first + 1) > 5000)
        {
            ValidationMessage = "La plage ne peut pas dépasser 5000 tubes.";
            return;
        }

        // Codes and names are trimmed, and rows whose trimmed code is empty are dropped. A
        // proportion of zero or less becomes 100, so a row with 0 yields 100.
        var tests = Tests.Select(t => new ScenarioTestItem
        {
            Code = t.Code.Trim(),
            Name = (t.Name ?? string.Empty).Trim(),
            ProportionPercent = t.ProportionPercent > 0 ? (double)t.ProportionPercent : 100,
        }).Where(t => t.Code.Length > 0).ToList();

        if (tests.Count == 0)
        {
            ValidationMessage = "Indiquez au moins une analyse avec un code renseigné.";
            return;
        }

        // Null text properties are stored as empty strings, so consumers need no null checks.
        ConfirmedOptions = new IncrementalWorkloadOptions
        {
            FirstTube = first,
            LastTube = last,
            SampleIdPrefix = SampleIdPrefix ?? string.Empty,
            SampleIdSuffix = SampleIdSuffix ?? string.Empty,
            PatientIdPrefix = PatientIdPrefix ?? string.Empty,
            PatientIdSuffix = PatientIdSuffix ?? string.Empty,
            RandomPatientFromBank = RandomPatientFromBank,
            FixedLastName = FixedLastName ?? string.Empty,
            FixedFirstName = FixedFirstName ?? string.Empty,
            Tests = tests,
        };

        // The true result tells the caller that ConfirmedOptions is filled.
        window.Close(true);
    }

    [RelayCommand]
    private void Cancel(object? parameter)
    {
        ConfirmedOptions = null;
        // ConfirmedOptions is cleared even when no window is passed.
        if (parameter is Window window) window.Close(false);
    }
}
