using Avalonia.Controls;
using Avalonia.Interactivity;
using JalriRel.ViewModels;

namespace JalriRel.Views;

/// <summary>
/// Worklist 변경 사항 그룹 상세 모달.
/// </summary>
public partial class WorklistGroupDetailWindow : Window
{
    public WorklistGroupDetailWindow()
    {
        InitializeComponent();
        Closing += (_, _) =>
        {
            // Detaching on Closing keeps the view model from staying bound to the live session
            // after the modal is gone; non-matching DataContext is ignored.
            if (DataContext is WorklistGroupDetailViewModel vm)
                vm.DetachFromSession();
        };
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // Close raises Closing, so the button path also detaches.
        Close();
    }
}
