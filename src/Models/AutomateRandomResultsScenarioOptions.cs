namespace JalriRel.Models;

/// <summary>Réglages du scénario Automate « résultats sur tous les tubes ».</summary>
public sealed class AutomateRandomResultsScenarioOptions
{
    public double PollIntervalSeconds { get; init; } = 5;
    public bool UseRandomPollInterval { get; init; }
    public double PollIntervalMinSeconds { get; init; }
    public double PollIntervalMaxSeconds { get; init; }
    public double ResultDelayMinSeconds { get; init; }
    public double ResultDelayMaxSeconds { get; init; }
    public int MaxConcurrentSends { get; init; } = 1;
    /// <summary>0 = sans limite.</summary>
    public int MaxTotalResultSends { get; init; }
    /// <summary>0 = sans limite de durée.</summary>
    public double DurationMinutes { get; init; }
    public bool UseSidPatternWorklistQuery { get; init; }
    public string SampleIdPrefix { get; init; } = string.Empty;
    public string SampleIdSuffix { get; init; } = string.Empty;
    public long FirstSampleNumber { get; init; } = 1;
    public int SidNumericIncrement { get; init; } = 1;
    public int SidNumberPadWidth { get; init; }
}
