using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalriRel.ViewModels;

/// <summary>Ligne d'analyse éditable du dialogue de charge incrémentielle.</summary>
public partial class ScenarioTestRowViewModel : ObservableObject
{
    [ObservableProperty] private string _code;
    [ObservableProperty] private string? _name;
    [ObservableProperty] private decimal _proportionPercent = 100;

    public ScenarioTestRowViewModel(string code, string name)
    {
        _code = code;
        _name = name;
    }
}

/// <summary>Recette enregistrée : réglages des scénarios sous un nom (scenario-recipes.json).</summary>
public sealed class ScenarioRecipeRowViewModel
{
    public string Name { get; set; } = string.Empty;
    public DateTime SavedAt { get; set; }
    public Dictionary<string, JsonElement> Values { get; set; } = new();
    public string Display => $"{Name}  ({SavedAt:dd/MM/yyyy HH:mm})";
}
