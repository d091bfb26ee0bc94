/*
 * Lets the log view model scroll the console to its end by giving it a delegate that puts the
 * caret after the last character.
 */
using Avalonia.Controls;
using JalriRel.ViewModels;

namespace JalriRel.Views;

/// <summary>Console des journaux d'une session.</summary>
public partial class LogsView : UserControl
{
    public LogsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is LogsViewModel vm)
                vm.RequestScrollToEnd = () => ConsoleBox.CaretIndex = ConsoleBox.Text?.Length ?? 0;
        };
    }
}
