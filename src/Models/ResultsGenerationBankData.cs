/*
 * Wraps a settable list of result generation rules, empty by default.
 */
namespace JalriRel.Models;

public sealed class ResultsGenerationBankData
{
    public List<ResultGenerationRuleItem> Rules { get; set; } = new();
}
