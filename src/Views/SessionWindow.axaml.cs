using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using JalriRel.Models;
using JalriRel.Services;

namespace JalriRel.Views;

/// <summary>Fenêtre des sessions : un onglet par session ouverte.</summary>
public partial class SessionWindow : Window
{
    public SessionWindow()
    {
        InitializeComponent();
        // Double-clic sur un groupe de la worklist : ouvre son détail.
        AddHandler(DoubleTappedEvent, (_, e) =>
        {
            if ((e.Source as Control)?.FindAncestorOfType<ListBoxItem>()?.DataContext is WorklistGroup
                && SessionTabs.SelectedItem is SessionTabItem tab
                && tab.Session.OpenGroupDetailCommand.CanExecute(null))
                tab.Session.OpenGroupDetailCommand.Execute(null);
        });
    }

    public void SelectTab(SessionTabItem tab) => SessionTabs.SelectedItem = tab;
}
