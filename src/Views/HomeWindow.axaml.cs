/*
 * Restores the home window's last size, position and maximized state, and saves them again when
 * the window closes. It also gives the log view model a way to scroll the console to the end. The
 * new-session button opens the configuration dialog modally.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalriRel.ViewModels;
using NorveRel.Services;

namespace JalriRel.Views;

public partial class HomeWindow : Window
{
    public HomeWindow()
    {
        InitializeComponent();
        // Taille et position de la dernière fermeture.
        if (WindowStateStore.Load() is { } saved)
        {
            Width = saved.Width;
            Height = saved.Height;
            // Position is set only when both stored coordinates are numbers; otherwise the window
            // keeps its default placement.
            if (!double.IsNaN(saved.Left) && !double.IsNaN(saved.Top))
                Position = new Avalonia.PixelPoint((int)saved.Left, (int)saved.Top);
            if (saved.Maximized == "Maximized")
                WindowState = Avalonia.Controls.WindowState.Maximized;
        }
        // The window state is stored as its enum name, which the load path compares with
        // "Maximized".
        Closing += (_, _) => WindowStateStore.Save(new NorveRel.Services.WindowState
        {
            Width = Width,
            Height = Height,
            Left = Position.X,
            Top = Position.Y,
            Maximized = WindowState.ToString()
        });
        DataContextChanged += (_, _) =>
        {
            if (DataContext is HomeWindowViewModel vm)
                vm.LogsVm.RequestScrollToEnd = () => Console.CaretIndex = Console.Text?.Length ?? 0;
        };
    }

    private async void OnNewSessionClick(object? sender, RoutedEventArgs e)
    {
        // The configuration dialog is shown modally over this window and bound to the shared
        // ConfigVm.
        if (DataContext is HomeWindowViewModel vm)
            await new ConfigurationWindow { DataContext = vm.ConfigVm }.ShowDialog(this);
    }
}
