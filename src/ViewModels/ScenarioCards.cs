namespace JalriRel.ViewModels;

/// <summary>Cartes de scénario : trois côté LIS, trois côté Automate.</summary>
public enum ScenarioCardKind
{
    ImmediateBatch,
    Series,
    Flow,
    Automate,
    AutomateQueryOnly,
    AutomateCreate
}

public static class ScenarioCards
{
    /// <summary>Cartes LIS qui créent des ordres en nombre (lot, série, flux).</summary>
    public static bool IsBulkAutoSendCard(this ScenarioCardKind kind) =>
        kind is ScenarioCardKind.ImmediateBatch or ScenarioCardKind.Series or ScenarioCardKind.Flow;

    public static bool IsAutomateCard(this ScenarioCardKind kind) => !kind.IsBulkAutoSendCard();
}
