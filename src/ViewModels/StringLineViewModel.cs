using CommunityToolkit.Mvvm.ComponentModel;

namespace JalriRel.ViewModels;

/// <summary>Ligne de texte modifiable d'une banque de données.</summary>
public partial class StringLineViewModel : ObservableObject
{
    [ObservableProperty] private string? _text;
}
