/*
 * Supplies the settings view model with file dialogs. Whenever the DataContext becomes an
 * ApplicationSettingsViewModel, the view assigns delegates that open the top-level storage
 * provider's pickers. Each delegate returns a local path, or null when the dialog is dismissed.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using JalriRel.ViewModels;

namespace JalriRel.Views;

/// <summary>Pages Licence et À propos intégrées à la fenêtre d'accueil ; fournit les sélecteurs de fichiers.</summary>
public partial class ApplicationSettingsView : UserControl
{
    public ApplicationSettingsView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not ApplicationSettingsViewModel vm)
                return;
            // Lets the user pick one .lic file and returns its local path, or null if none is
            // chosen.
            vm.PickLicenseFilePathAsync = async () =>
            {
                var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    AllowMultiple = false,
                    FileTypeFilter = [new FilePickerFileType("Licence") { Patterns = ["*.lic"] }]
                });
                return files.FirstOrDefault()?.Path.LocalPath;
            };
            // Suggests activation-request.json with a json extension and returns null when the
            // save dialog is cancelled.
            vm.SaveActivationRequestPathAsync = async () =>
            {
                var file = await TopLevel.GetTopLevel(this)!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    SuggestedFileName = "activation-request.json",
                    DefaultExtension = "json"
                });
                return file?.Path.LocalPath;
            };
        };
    }
}
