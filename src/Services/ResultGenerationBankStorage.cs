/*
 * Loads result-generation rules from the JSON file in the configuration folder. When that file is
 * absent or unreadable, it builds one default rule per distinct LIS code of the shipped catalogue.
 * Save writes the list back as indented JSON.
 */
using System.Globalization;
using System.Text.Json;
using JalriRel.Models;
using NorveRel.Paths;

namespace JalriRel.Services;

/// <summary>Banques de génération des résultats (result-generation-rules.json) ; par défaut une règle par test du catalogue livré.</summary>
public sealed class ResultGenerationBankStorage
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static string FilePath => AppPaths.File("result-generation-rules.json");

    public List<ResultGenerationRuleItem> LoadRules()
    {
        try
        {
            // A file that holds null, or holds no rules, gives an empty list rather than the
            // defaults. Only a missing or unreadable file falls back to the defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<ResultsGenerationBankData>(File.ReadAllText(FilePath), JsonOptions)?.Rules ?? [];
        }
        catch
        {
            // fichier illisible : règles par défaut
        }
        // When several analysers share a LIS code, the first test found supplies the default rule.
        return ResultCatalogManager.ShippedSample.Analyzers
            .SelectMany(a => a.Tests)
            .DistinctBy(t => t.LisCode)
            .Select(DefaultRule)
            .ToList();
    }

    public void Save(List<ResultGenerationRuleItem> rules)
    {
        Directory.CreateDirectory(AppPaths.ConfigFolder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new ResultsGenerationBankData { Rules = rules }, JsonOptions));
    }

    private static ResultGenerationRuleItem DefaultRule(ResultCatalogManager.TestEntry t)
    {
        var bounds = t.ReferenceRange.Split('-');
        double low = 0, high = 0;
        // A range is numeric only when it has exactly one dash between two invariant numbers. So
        // "-1-5" splits into three parts and is treated as encoded, as is "<5".
        var numeric = bounds.Length == 2
                      && double.TryParse(bounds[0], NumberStyles.Float, CultureInfo.InvariantCulture, out low)
                      && double.TryParse(bounds[1], NumberStyles.Float, CultureInfo.InvariantCulture, out high);
        // Decimals come from the upper bound's text. For "3.5-5.0" that is 1, giving Min
        // round(2.8, 1) = 2.8 and Max round(6.0, 1) = 6.0. Ranges that are not numeric use 0.
        var decimals = numeric ? bounds[1].Split('.').ElementAtOrDefault(1)?.Length ?? 0 : 0;
        // Tirage de 20 % sous la borne basse à 20 % au-dessus de la borne haute : une part des valeurs sort de la plage.
        return new ResultGenerationRuleItem
        {
            TestCode = t.LisCode,
            TestName = t.FullName,
            Min = numeric ? Math.Round(low * 0.8, decimals) : 0,
            Max = numeric ? Math.Round(high * 1.2, decimals) : 0,
            Decimals = decimals,
            Unit = t.Unit,
            ReferenceRange = t.ReferenceRange,
            Encoded = !numeric
        };
    }
}
