namespace JalriRel.Models;

/// <summary>Test tiré par les scénarios, avec son poids de tirage (en %).</summary>
public sealed class ScenarioTestItem
{
    public string Code { get; set; } = string.Empty;
    public string? Name { get; set; }
    public double ProportionPercent { get; set; }
}
