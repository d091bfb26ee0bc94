using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using JalriRel.ViewModels;
using JalriRel.Views;

namespace JalriRel;

public partial class App : Application
{
    /// <summary>Fenêtre principale : propriétaire des dialogues modaux.</summary>
    public static Window? MainWindow { get; private set; }

    /// <summary>Sélecteurs de fichiers de la fenêtre principale.</summary>
    public static IStorageProvider? MainStorageProvider => MainWindow?.StorageProvider;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = MainWindow = new HomeWindow { DataContext = new HomeWindowViewModel() };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
