/*
 * Closes the configuration dialog either from its cancel button or when the bound view model
 * raises CloseRequested.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalriRel.ViewModels;

namespace JalriRel.Views;

/// <summary>Modale de configuration ; se ferme quand le view model le demande.</summary>
public partial class ConfigurationWindow : Window
{
    private ConfigurationViewModel? _vm;

    public ConfigurationWindow()
    {
        InitializeComponent();
        // Moves the subscription to each new view model, so a previous one can no longer close
        // this window.
        DataContextChanged += (_, _) =>
        {
            if (_vm != null) _vm.CloseRequested -= OnCloseRequested;
            _vm = DataContext as ConfigurationViewModel;
            if (_vm != null) _vm.CloseRequested += OnCloseRequested;
        };
        // Unsubscribing on close stops the view model from keeping a reference to the closed
        // window.
        Closed += (_, _) =>
        {
            if (_vm != null) _vm.CloseRequested -= OnCloseRequested;
        };
    }

    private void OnCloseRequested(object? sender, EventArgs e) => Close();

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();
}
