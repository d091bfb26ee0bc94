using CommunityToolkit.Mvvm.ComponentModel;

namespace JalriRel.ViewModels;

/// <summary>Ligne de test active des paramètres : code LIS, probabilité (%) pour la question multi-échantillons, test optionnel.</summary>
public partial class TestLineViewModel : ObservableObject
{
    [ObservableProperty] private string _lisCode = string.Empty;
    [ObservableProperty] private string? _probabilityRaw;
    [ObservableProperty] private bool _isOptional;
}
