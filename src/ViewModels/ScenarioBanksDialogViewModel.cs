/*
 * Backs the scenario-banks dialog: five editable string lists (clinical treatments, services,
 * prescribers, birth dates, last names), each with a selected line. Initialize loads the lists
 * from earlier data or defaults, add and remove commands edit them, and BuildResult turns them
 * back into a ScenarioBanksDialogResult once the window is closed. The Save and Cancel commands
 * close the window passed as the command parameter with true or false, which becomes the
 * ShowDialog result the caller checks.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Services;

namespace JalriRel.ViewModels;

public sealed partial class ScenarioBanksDialogViewModel : ObservableObject
{
    public ObservableCollection<StringLineViewModel> ClinicalTreatments { get; } = new();

    public ObservableCollection<StringLineViewModel> Services { get; } = new();

    public ObservableCollection<StringLineViewModel> Prescribers { get; } = new();

    public ObservableCollection<StringLineViewModel> BirthDates { get; } = new();

    /// <summary>
    /// Unlike the other four lists, this one gets no placeholder line and has no remove command.
    /// </summary>
    public ObservableCollection<StringLineViewModel> LastNames { get; } = new();

    /// <summary>
    /// Tracks the selected clinical line so that a removal knows which line to drop and what to
    /// select next.
    /// </summary>
    [ObservableProperty]
    private StringLineViewModel? _selectedClinicalTreatment;

    [ObservableProperty]
    private StringLineViewModel? _selectedService;

    [ObservableProperty]
    private StringLineViewModel? _selectedPrescriber;

    [ObservableProperty]
    private StringLineViewModel? _selectedBirthDate;

    [ObservableProperty]
    private StringLineViewModel? _selectedLastName;

    /// <summary>
    /// Rebuilds the five banks from the given data, or from the defaults when it is null.
    /// Afterwards each of the first four banks holds at least one line, because any of them left
    /// empty gets a placeholder line.
    /// </summary>
    internal void Initialize(ScenarioBanksDialogResult? existingData)
    {
        // Clears all lists first, so reopening the dialog does not stack old lines under new ones.
        ClinicalTreatments.Clear();
        Services.Clear();
        Prescribers.Clear();
        BirthDates.Clear();
        LastNames.Clear();

        var data = existingData ?? BuildDefaultData();

        foreach (var item in data.Clinical)
        {
            ClinicalTreatments.Add(new StringLineViewModel { Text = item });
        }

        foreach (var item in data.Services)
        {
            Services.Add(new StringLineViewModel { Text = item });
        }

        foreach (var item in data.Prescribers)
        {
            Prescribers.Add(new StringLineViewModel { Text = item });
        }

        foreach (var item in data.BirthDates)
        {
            BirthDates.Add(new StringLineViewModel { Text = item });
        }

        foreach (var item in data.LastNames)
        {
            LastNames.Add(new StringLineViewModel { Text = item });
        }

        // The placeholder texts match BuildDefaultData, so an empty list and null data look the
        // same.
        if (ClinicalTreatments.Count == 0)
        {
            ClinicalTreatments.Add(new StringLineViewModel { Text = "Traitement non renseigné." });
        }

        if (Services.Count == 0)
        {
            Services.Add(new StringLineViewModel { Text = "Service laboratoire" });
        }

        if (Prescribers.Count == 0)
        {
            Prescribers.Add(new StringLineViewModel { Text = "Médecin prescripteur" });
        }

        if (BirthDates.Count == 0)
        {
            // Today minus 45 years, formatted day/month/year; in a .NET custom format, "/" is
            // replaced by the current culture's date separator.
            BirthDates.Add(new StringLineViewModel { Text = DateTime.Today.AddYears(-45).ToString("dd/MM/yyyy") });
        }
    }

    [RelayCommand]
    private void Save(object? parameter)
    {
        // A parameter that is not a Window does nothing; Close(true) becomes the dialog's accepted
        // result.
        if (parameter is Window window)
        {
            window.Close(true);
        }
    }

    [RelayCommand]
    private void Cancel(object? parameter)
    {
        // Close(false) makes the caller discard the edits.
        if (parameter is Window window)
        {
            window.Close(false);
        }
    }

    [RelayCommand]
    private void AddClinical()
    {
        // The new empty line is selected at once so the user can type into it.
        ClinicalTreatments.Add(new StringLineViewModel { Text = string.Empty });
        SelectedClinicalTreatment = ClinicalTreatments[^1];
    }

    [RelayCommand]
    private void RemoveClinical()
    {
        // The last remaining line cannot be removed, so the list never drops below one entry.
        if (ClinicalTreatments.Count <= 1)
        {
            return;
        }

        // With nothing selected, or with a selection that is no longer in the list, the last line
        // is removed.
        var index = SelectedClinicalTreatment is null ? -1 : ClinicalTreatments.IndexOf(SelectedClinicalTreatment);
        if (index < 0)
        {
            index = ClinicalTreatments.Count - 1;
        }

        ClinicalTreatments.RemoveAt(index);
        if (ClinicalTreatments.Count > 0)
        {
            // Selection moves to the line now at the same position, clamped to the end: removing
            // index 2 of three lines selects index 1.
            SelectedClinicalTreatment = ClinicalTreatments[Math.Min(index, ClinicalTreatments.Count - 1)];
        }
    }

    [RelayCommand]
    private void AddService()
    {
        Services.Add(new StringLineViewModel { Text = string.Empty });
        SelectedService = Services[^1];
    }

    /// <summary>
    /// Same removal rules as for clinical lines: at least one line is kept and selection moves to
    /// the same position.
    /// </summary>
    [RelayCommand]
    private void RemoveService()
    {
        if (Services.Count <= 1)
        {
            return;
        }

        var index = SelectedService is null ? -1 : Services.IndexOf(SelectedService);
        if (index < 0)
        {
            index = Services.Count - 1;
        }

        Services.RemoveAt(index);
        if (Services.Count > 0)
        {
            SelectedService = Services[Math.Min(index, Services.Count - 1)];
        }
    }

    [RelayCommand]
    private void AddPrescriber()
    {
        Prescribers.Add(new StringLineViewModel { Text = string.Empty });
        SelectedPrescriber = Prescribers[^1];
    }

    /// <summary>
    /// Same removal rules as for clinical lines, applied to prescribers.
    /// </summary>
    [RelayCommand]
    private void RemovePrescriber()
    {
        if (Prescribers.Count <= 1)
        {
            return;
        }

        var index = SelectedPrescriber is null ? -1 : Prescribers.IndexOf(SelectedPrescriber);
        if (index < 0)
        {
            index = Prescribers.Count - 1;
        }

        Prescribers.RemoveAt(index);
        if (Prescribers.Count > 0)
        {
            SelectedPrescriber = Prescribers[Math.Min(index, Prescribers.Count - 1)];
        }
    }

    [RelayCommand]
    private void AddBirthDate()
    {
        // A new birth date starts at today minus 45 years rather than empty.
        BirthDates.Add(new StringLineViewModel { Text = DateTime.Today.AddYears(-45).ToString("dd/MM/yyyy") });
        SelectedBirthDate = BirthDates[^1];
    }

    /// <summary>
    /// Same removal rules as for clinical lines, applied to birth dates.
    /// </summary>
    [RelayCommand]
    private void RemoveBirthDate()
    {
        if (BirthDates.Count <= 1)
        {
            return;
        }

        var index = SelectedBirthDate is null ? -1 : BirthDates.IndexOf(SelectedBirthDate);
        if (index < 0)
        {
            index = BirthDates.Count - 1;
        }

        BirthDates.RemoveAt(index);
        if (BirthDates.Count > 0)
        {
            SelectedBirthDate = BirthDates[Math.Min(index, BirthDates.Count - 1)];
        }
    }

    [RelayCommand]
    private void AddLastName()
    {
        LastNames.Add(new StringLineViewModel { Text = string.Empty });
        SelectedLastName = LastNames[^1];
    }

    /// <summary>
    /// Trims each line and maps null to empty; blank lines are kept, so positions match what the
    /// user saw.
    /// </summary>
    internal ScenarioBanksDialogResult BuildResult()
    {
        var clinical = ClinicalTreatments
            .Select(x => x.Text?.Trim() ?? string.Empty)
            .ToList();

        var services = Services
            .Select(x => x.Text?.Trim() ?? string.Empty)
            .ToList();

        var prescribers = Prescribers
            .Select(x => x.Text?.Trim() ?? string.Empty)
            .ToList();

        var birthDates = BirthDates
            .Select(x => x.Text?.Trim() ?? string.Empty)
            .ToList();

        var lastNames = LastNames
            .Select(x => x.Text?.Trim() ?? string.Empty)
            .ToList();

        return new ScenarioBanksDialogResult(
            Clinical: clinical,
            Prescribers: prescribers,
            Services: services,
            BirthDates: birthDates,
            LastNames: lastNames);
    }

    /// <summary>
    /// One default line per list except last names; the birth date is computed from today each
    /// time.
    /// </summary>
    private static ScenarioBanksDialogResult BuildDefaultData()
    {
        return new ScenarioBanksDialogResult(
            Clinical: new List<string> { "Traitement non renseigné." },
            Prescribers: new List<string> { "Médecin prescripteur" },
            Services: new List<string> { "Service laboratoire" },
            BirthDates: new List<string> { DateTime.Today.AddYears(-45).ToString("dd/MM/yyyy") },
            LastNames: new List<string>());
    }
}
