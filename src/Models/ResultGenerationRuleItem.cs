namespace JalriRel.Models;

/// <summary>
/// Règle de génération d'un résultat simulé pour un test : bornes du tirage, décimales, unité et
/// plage de référence (OBX-7). Un test codé tire sa valeur dans le catalogue des résultats codés.
/// </summary>
public sealed class ResultGenerationRuleItem
{
    public string TestCode { get; set; } = string.Empty;
    public string TestName { get; set; } = string.Empty;
    public double Min { get; set; }
    public double Max { get; set; }
    public int Decimals { get; set; } = 1;
    public string Unit { get; set; } = string.Empty;
    public string ReferenceRange { get; set; } = string.Empty;
    public bool Encoded { get; set; }
}
