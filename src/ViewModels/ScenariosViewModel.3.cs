using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalriRel.Localization;
using JalriRel.Models;
using JalriRel.Services;
using JalriRel.Views;

namespace JalriRel.ViewModels;

public partial class ScenariosViewModel : ViewModelBase
{
    /// <summary>
    /// Bound views re-read ScenarioBusyDisplayText only after this notification, so each new detail
    /// shows up.
    /// </summary>
    partial void OnScenarioBusyDetailChanged(string value) =>
        OnPropertyChanged(nameof(ScenarioBusyDisplayText));
}
