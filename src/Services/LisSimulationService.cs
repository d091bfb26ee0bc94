using System.Globalization;
using JalriRel.Models;
using JalriRel.ViewModels;

namespace JalriRel.Services;

public sealed record MultiSampleProbabilityLine(string LisCode, double ProbabilityPercent);

/// <summary>Question multi-échantillons : probabilité de présence de chaque test actif dans un échantillon.</summary>
public sealed record MultiSampleProbabilityScenario(
    IReadOnlyList<MultiSampleProbabilityLine> Lines,
    IReadOnlyList<TestLineViewModel> RemovedActiveLinesWithoutProbability,
    bool UseNormalDistribution)
{
    // Loi normale : nombre attendu d'échantillons porteurs du test sur 10, ± un écart-type.
    public string Report => Lines.Count == 0
        ? "Question multi-échantillons : aucun test actif avec une probabilité."
        : "Question multi-échantillons : " + string.Join(", ", Lines.Select(l => UseNormalDistribution
            ? $"{l.LisCode} {l.ProbabilityPercent:0.#} % ({l.ProbabilityPercent / 10:0.#} ± {Math.Sqrt(10 * l.ProbabilityPercent / 100 * (1 - l.ProbabilityPercent / 100)):0.#} sur 10 échantillons)"
            : $"{l.LisCode} {l.ProbabilityPercent:0.#} %"));
}

/// <summary>État de la simulation côté paramètres : spécification HL7, banques des scénarios, règles de génération des résultats.</summary>
public sealed class LisSimulationService(ResultCatalogManager catalog)
{
    private readonly ScenarioBanksStore _banks = new();

    public string? CurrentHl7Specification { get; }

    /// <summary>Lignes de test actives des paramètres (la question multi-échantillons retire celles sans probabilité).</summary>
    public IList<TestLineViewModel> ActiveTests { get; set; } = new List<TestLineViewModel>();

    public IReadOnlyList<ResultGenerationRuleItem> ResultGenerationBankRules { get; private set; } = new ResultGenerationBankStorage().LoadRules();

    /// <summary>
    /// Banques lues et écrites dans ScenarioBanksStore, celles où puisent les scénarios. Les dates de naissance
    /// sont affichées en jj/mm/aaaa et enregistrées en aaaammjj ; les noms suivent le dialogue, prénoms et tests sont conservés.
    /// </summary>
    public ScenarioBanksDialogResult? CurrentScenarioBanksData
    {
        get
        {
            var d = _banks.GetData();
            return new ScenarioBanksDialogResult(
                Clinical: d.ClinicalTreatments,
                Prescribers: d.Prescribers,
                Services: d.Services,
                BirthDates: d.BirthDates.Select(b => ConvertDate(b, "yyyyMMdd", "dd/MM/yyyy")).ToList(),
                LastNames: d.LastNames);
        }
        set
        {
            if (value is null)
                return;
            var d = _banks.GetData();
            d.ClinicalTreatments = value.Clinical;
            d.Prescribers = value.Prescribers;
            d.Services = value.Services;
            d.BirthDates = value.BirthDates.Select(b => ConvertDate(b, "dd/MM/yyyy", "yyyyMMdd")).ToList();
            d.LastNames = value.LastNames;
            _banks.SaveData(d);
        }
    }

    public MultiSampleProbabilityScenario BuildMultiSampleProbabilityScenario(bool includeOptionalTests, bool useNormalDistribution, string? analyzerScope)
    {
        var scopeCodes = catalog.TestsOf(analyzerScope).Select(t => t.LisCode).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lines = new List<MultiSampleProbabilityLine>();
        var removed = new List<TestLineViewModel>();
        foreach (var line in ActiveTests.ToList())
        {
            var code = line.LisCode.Trim();
            if (code.Length == 0 || (line.IsOptional && !includeOptionalTests) || !scopeCodes.Contains(code))
                continue;
            if (double.TryParse(line.ProbabilityRaw?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && p is >= 0 and <= 100)
            {
                lines.Add(new MultiSampleProbabilityLine(code, p));
                continue;
            }
            removed.Add(line);
            ActiveTests.Remove(line);
        }
        return new MultiSampleProbabilityScenario(lines, removed, useNormalDistribution);
    }

    public void SetResultGenerationBankRules(List<ResultGenerationRuleItem> rules) => ResultGenerationBankRules = rules;

    private static string ConvertDate(string value, string from, string to) =>
        DateTime.TryParseExact(value, from, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString(to, CultureInfo.InvariantCulture)
            : value;
}
