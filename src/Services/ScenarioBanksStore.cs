/*
 * Keeps banks of scenario data (treatment labels, services, prescribers, birth dates, names and
 * weighted tests) in memory and mirrors them to a JSON file in the user's local application data
 * folder. The constructor loads the file once and falls back to built-in defaults when the file is
 * missing, holds null or can't be read. GetData hands out deep copies. SaveData normalizes its
 * input, swaps it in under the lock, writes it to disk and then raises BanksChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using JalriRel.Models;

namespace JalriRel.Services;

public sealed class ScenarioBanksStore
{
    /// <summary>
    /// Used for both reading and writing, so the camelCase property names written to disk match
    /// what deserialization expects.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Recomputed on each access; the file sits in a JalriRel subfolder of the per-user local
    /// application data folder.
    /// </summary>
    public static string StoreFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalriRel",
            "scenario-banks.json");

    private readonly object _lock = new();
    /// <summary>
    /// Starts as defaults so the field is never null, even before Load runs; it is only ever
    /// replaced as a whole, never changed in place.
    /// </summary>
    private ScenarioBanksData _data = CreateDefaultData();

    /// <summary>
    /// Raised after every SaveData call, even when writing the file failed, because Persist
    /// swallows its errors.
    /// </summary>
    public event EventHandler? BanksChanged;

    public ScenarioBanksStore()
    {
        Load();
    }

    /// <summary>
    /// Returns a deep copy, so callers can edit the result without touching the stored banks;
    /// changes take effect only when passed back through SaveData.
    /// </summary>
    public ScenarioBanksData GetData()
    {
        lock (_lock)
            return Clone(_data);
    }

    public void SaveData(ScenarioBanksData data)
    {
        // Normalizing before taking the lock keeps the locked section down to a single reference
        // swap.
        var normalized = Normalize(data);
        lock (_lock)
            _data = normalized;
        // Runs outside the lock and serializes whatever _data holds at that moment.
        Persist();
        BanksChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Load()
    {
        try
        {
            var path = StoreFilePath;
            // A missing file is not an error: the defaults are used, and nothing is written until
            // the first SaveData.
            if (!File.Exists(path))
            {
                lock (_lock)
                    _data = CreateDefaultData();
                return;
            }

            var json = File.ReadAllText(path);
            var d = JsonSerializer.Deserialize<ScenarioBanksData>(json, JsonOptions);
            // A file containing only JSON null deserializes to null and also yields the defaults.
            lock (_lock)
                _data = d is null ? CreateDefaultData() : Normalize(d);
        }
        catch
        {
            // Any failure, such as malformed JSON or an IO error, silently resets to defaults; the
            // file on disk stays as it is until the next save overwrites it.
            lock (_lock)
                _data = CreateDefaultData();
        }
    }

    private void Persist()
    {
        try
        {
            var dir = Path.GetDirectoryName(StoreFilePath);
            // Creates the folder on first save; CreateDirectory does nothing if it already exists.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(_data, JsonOptions);
            File.WriteAllText(StoreFilePath, json);
        }
        catch
        {
            // non bloquant
        }
    }

    /// <summary>
    /// Clamps a test weight into 0..1,000,000. The negated comparison also maps NaN to 0, because
    /// NaN &gt; 0 is false. For example, -5 gives 0, 40 stays 40 and 2,000,000 gives 1,000,000.
    /// </summary>
    private static double NormalizeProportion(double p)
    {
        if (!(p > 0))
            return 0;
        return Math.Min(p, 1_000_000);
    }

    private static ScenarioBanksData Normalize(ScenarioBanksData d)
    {
        // Trims each entry, drops blank ones and removes exact duplicates while keeping the first
        // occurrence in order; the comparison is case-sensitive, so "Cardio" and "CARDIO" both
        // survive.
        static List<string> Clean(IEnumerable<string> xs) =>
            xs.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();

        var defaults = CreateDefaultData();
        // Tests with a blank code are dropped and a null name becomes empty; duplicate codes are
        // kept.
        var tests = d.Tests
            .Where(t => !string.IsNullOrWhiteSpace(t.Code))
            .Select(t => new ScenarioTestItem
            {
                Code = t.Code.Trim(),
                Name = (t.Name ?? string.Empty).Trim(),
                ProportionPercent = NormalizeProportion(t.ProportionPercent)
            })
            .ToList();
        // When no test has a positive weight, every test gets 100 so they weigh equally: weights 0
        // and 0 become 100 and 100, while 0 and 50 stay unchanged.
        if (tests.Count > 0 && tests.TrueForAll(t => t.ProportionPercent <= 0))
        {
            foreach (var t in tests)
                t.ProportionPercent = 100;
        }

        // An empty cleaned list is replaced by a copy of the default list.
        List<string> OrDef(List<string> v, List<string> fallback) =>
            v.Count > 0 ? v : fallback.ToList();

        // If every test was filtered out, the default tests are used, and their weights don't go
        // through NormalizeProportion.
        return new ScenarioBanksData
        {
            ClinicalTreatments = OrDef(Clean(d.ClinicalTreatments), defaults.ClinicalTreatments),
            Services = OrDef(Clean(d.Services), defaults.Services),
            Prescribers = OrDef(Clean(d.Prescribers), defaults.Prescribers),
            BirthDates = OrDef(Clean(d.BirthDates), defaults.BirthDates),
            LastNames = OrDef(Clean(d.LastNames), defaults.LastNames),
            FirstNames = OrDef(Clean(d.FirstNames), defaults.FirstNames),
            Tests = tests.Count > 0 ? tests : defaults.Tests.ToList()
        };
    }

    /// <summary>
    /// Copies every list and every test item, so the copy and its source share no mutable objects.
    /// </summary>
    private static ScenarioBanksData Clone(ScenarioBanksData d) => new()
    {
        ClinicalTreatments = d.ClinicalTreatments.ToList(),
        Services = d.Services.ToList(),
        Prescribers = d.Prescribers.ToList(),
        BirthDates = d.BirthDates.ToList(),
        LastNames = d.LastNames.ToList(),
        FirstNames = d.FirstNames.ToList(),
        Tests = d.Tests.Select(t => new ScenarioTestItem
        {
            Code = t.Code,
            Name = t.Name,
            ProportionPercent = t.ProportionPercent
        }).ToList()
    };

    /// <summary>Données initiales factices — à personnaliser pour votre installation.</summary>
    private static ScenarioBanksData CreateDefaultData() => new()
    {
        ClinicalTreatments =
        [
            "Bilan biologique de routine",
            "Suivi diabète type 2",
            "Bilan hépatique",
            "Bilan rénal",
            "Bilan lipidique",
            "Suspicion anémie",
            "Bilan pré-opératoire",
            "Suivi thyroïdien",
            "Bilan inflammatoire",
            "Contrôle traitement anticoagulant"
        ],
        Services =
        [
            "MED_INT",
            "CARDIO",
            "URGENCES",
            "CHIR_ORTHO",
            "PNEUMO",
            "NEPHRO",
            "ENDOCRINO",
            "ONCO",
            "GERIATRIE",
            "PEDIATRIE"
        ],
        Prescribers =
        [
            "MARTIN^PAUL",
            "BERNARD^SOPHIE",
            "DUBOIS^MARC",
            "LAMBERT^CLAIRE",
            "ROUSSEAU^THOMAS",
            "PETIT^JULIE",
            "MOREAU^LUC",
            "SIMON^ANNE",
            "LAURENT^PIERRE",
            "MICHEL^NATHALIE"
        ],
        BirthDates =
        [
            "19450312",
            "19580722",
            "19621105",
            "19700418",
            "19760930",
            "19820114",
            "19851128",
            "19900609",
            "19951225",
            "20030803"
        ],
        LastNames =
        [
            "MARTIN",
            "BERNARD",
            "DUBOIS",
            "THOMAS",
            "ROBERT",
            "PETIT",
            "RICHARD",
            "DURAND",
            "LEROY",
            "MOREAU"
        ],
        FirstNames =
        [
            "JEAN",
            "MARIE",
            "PIERRE",
            "SOPHIE",
            "LUC",
            "JULIE",
            "THOMAS",
            "CAMILLE",
            "NICOLAS",
            "ÉMILIE"
        ],
        Tests =
        [
            new ScenarioTestItem { Code = "GLU", Name = "Glycémie" },
            new ScenarioTestItem { Code = "CRE", Name = "Créatinine" },
            new ScenarioTestItem { Code = "HB", Name = "Hémoglobine" },
            new ScenarioTestItem { Code = "WBC", Name = "GB" },
            new ScenarioTestItem { Code = "PLT", Name = "Plaquettes" },
            new ScenarioTestItem { Code = "ALT", Name = "ALAT" },
            new ScenarioTestItem { Code = "TSH", Name = "TSH" },
            new ScenarioTestItem { Code = "NA", Name = "Sodium" },
            new ScenarioTestItem { Code = "K", Name = "Potassium" },
            new ScenarioTestItem { Code = "CRP", Name = "CRP" }
        ]
    };
}
