/*
 * Holds an editable copy of the store's encoded-result definitions for a dialog. The constructor
 * loads every stored definition into Rows once; after that, add, edit and remove change only these
 * rows. Save turns the rows back into definitions, writes them to the store, and closes the window
 * passed as the command parameter with true. Cancel closes it with false and leaves the store
 * unchanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Models;
using JalriRel.Services;

namespace JalriRel.ViewModels;

// Dialog the user opens to edit the encoded-result list. Each row carries a
// Value, a Description and an abnormal flag; the user adds, edits and removes
// rows and saves them back to the catalog store.
public partial class EncodedResultsDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Read once in the constructor and written once on Save; rows are not linked to the store
    /// between those two points.
    /// </summary>
    private readonly EncodedResultCatalogStore _store;
    public ObservableCollection<EncodedResultRowViewModel> Rows { get; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedCommand))]
    private EncodedResultRowViewModel? _selectedRow;

    public EncodedResultsDialogViewModel(EncodedResultCatalogStore store)
    {
        _store = store;
        // Rows keep the order GetDefinitions returns, and Save writes them back in that same
        // order.
        foreach (var def in store.GetDefinitions())
            Rows.Add(new EncodedResultRowViewModel(def.Value, def.Description, def.AbnormalFlag));
    }

    [RelayCommand]
    private void AddRow() =>
        Rows.Add(new EncodedResultRowViewModel(string.Empty, string.Empty, string.Empty));

    [RelayCommand(CanExecute = nameof(CanRemoveSelected))]
    private void RemoveSelected()
    {
        if (SelectedRow == null) return;
        Rows.Remove(SelectedRow);
        // Clearing the selection raises the notification that disables RemoveSelectedCommand until
        // another row is picked.
        SelectedRow = null;
    }

    private bool CanRemoveSelected() => SelectedRow != null;

    [RelayCommand]
    private void Save(object? parameter)
    {
        // The view must pass its Window; with any other parameter nothing is saved and the dialog
        // stays open.
        if (parameter is not Window window) return;
        var defs = Rows.Select(r => new EncodedResultDefinition
        {
            Value = r.Value,
            Description = r.Description,
            AbnormalFlag = r.AbnormalFlag
        }).ToList();
        _store.SaveDefinitions(defs);
        // The dialog returns true only after SaveDefinitions has returned.
        window.Close(true);
    }

    [RelayCommand]
    private void Cancel(object? parameter)
    {
        if (parameter is not Window window) return;
        window.Close(false);
    }
}

public partial class EncodedResultRowViewModel : ViewModelBase
{
    [ObservableProperty] private string _value = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private string _abnormalFlag = string.Empty;

    public EncodedResultRowViewModel(string value, string description, string abnormalFlag)
    {
        _value = value;
        _description = description;
        _abnormalFlag = abnormalFlag;
    }
}
