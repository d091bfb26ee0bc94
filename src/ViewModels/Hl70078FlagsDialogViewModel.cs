/*
 * Holds an editable copy of the stored abnormal-flag definitions, each with a value and a
 * description. It loads every stored definition into Rows when constructed, and edits change only
 * the rows. Save writes the rows back in display order and closes the window passed as the
 * parameter with true. Cancel closes it with false without writing anything.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Models;
using JalriRel.Services;

namespace JalriRel.ViewModels;

// Dialog the user opens to edit the HL7 Table 0078 abnormal-flag list.
// Rows carry an editable Value and a Description.
// The user controls the content entirely from this dialog: add, edit, remove.
public partial class Hl70078FlagsDialogViewModel : ViewModelBase
{
    private readonly Hl70078FlagsStore _store;
    public ObservableCollection<Hl7AbnormalFlagRowViewModel> Rows { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedCommand))]
    private Hl7AbnormalFlagRowViewModel? _selectedRow;

    public Hl70078FlagsDialogViewModel(Hl70078FlagsStore store)
    {
        _store = store;
        // The rows are a one-time copy; changes made to the store elsewhere after this point do
        // not appear.
        foreach (var def in store.GetDefinitions())
            Rows.Add(new Hl7AbnormalFlagRowViewModel(def.Value, def.Description));
    }

    [RelayCommand]
    private void AddRow() =>
        Rows.Add(new Hl7AbnormalFlagRowViewModel(string.Empty, string.Empty));

    [RelayCommand(CanExecute = nameof(CanRemoveSelected))]
    private void RemoveSelected()
    {
        if (SelectedRow == null) return;
        Rows.Remove(SelectedRow);
        // Resetting the selection also disables RemoveSelectedCommand through the attribute on
        // _selectedRow.
        SelectedRow = null;
    }

    private bool CanRemoveSelected() => SelectedRow != null;

    [RelayCommand]
    private void Save(object? parameter)
    {
        // Without a Window parameter the command does nothing, so no save happens and the window
        // stays open.
        if (parameter is not Window window) return;
        // The list is rebuilt from every row in display order.
        var defs = Rows.Select(r => new Hl7AbnormalFlagDefinition
        {
            Value = r.Value,
            Description = r.Description
        }).ToList();
        _store.SaveDefinitions(defs);
        window.Close(true);
    }

    [RelayCommand]
    private void Cancel(object? parameter)
    {
        if (parameter is not Window window) return;
        window.Close(false);
    }
}

public partial class Hl7AbnormalFlagRowViewModel : ViewModelBase
{
    [ObservableProperty] private string _value = string.Empty;
    [ObservableProperty] private string _description = string.Empty;

    public Hl7AbnormalFlagRowViewModel(string value, string description)
    {
        _value = value;
        _description = description;
    }
}
