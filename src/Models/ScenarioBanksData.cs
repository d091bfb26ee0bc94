namespace JalriRel.Models;

/// <summary>Banques de données des scénarios (patients, contexte clinique, tests), enregistrées par ScenarioBanksStore.</summary>
public sealed class ScenarioBanksData
{
    public List<string> ClinicalTreatments { get; set; } = new();
    public List<string> Services { get; set; } = new();
    public List<string> Prescribers { get; set; } = new();
    public List<string> BirthDates { get; set; } = new();
    public List<string> LastNames { get; set; } = new();
    public List<string> FirstNames { get; set; } = new();
    public List<ScenarioTestItem> Tests { get; set; } = new();
}
