/*
 * Holds init-only settings for generating tubes numbered FirstTube to LastTube. They give the
 * prefix and suffix for sample and patient ids, a choice between random bank patients and a fixed
 * name, and the tests to order.
 */
namespace JalriRel.Models;

public sealed class IncrementalWorkloadOptions
{
    public int FirstTube { get; init; }
    public int LastTube { get; init; }
    public string SampleIdPrefix { get; init; } = string.Empty;
    public string SampleIdSuffix { get; init; } = string.Empty;
    public bool RandomPatientFromBank { get; init; }
    public string PatientIdPrefix { get; init; } = string.Empty;
    public string PatientIdSuffix { get; init; } = string.Empty;
    public string FixedLastName { get; init; } = string.Empty;
    public string FixedFirstName { get; init; } = string.Empty;
    public List<ScenarioTestItem> Tests { get; init; } = new();
}
