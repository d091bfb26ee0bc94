using JalriRel.ViewModels;

namespace JalriRel.Services;

/// <summary>Recettes de scénarios enregistrées (scenario-recipes.json).</summary>
public sealed class ScenarioRecipesStore() : JsonListStore<ScenarioRecipeRowViewModel>("scenario-recipes.json", () => []);
