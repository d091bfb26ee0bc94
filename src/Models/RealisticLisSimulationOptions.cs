namespace JalriRel.Models;

/// <summary>
/// Options for the realistic LIS simulation run.
/// Fixed interval overrides the random range when set explicitly.
/// </summary>
public sealed class RealisticLisSimulationOptions
{
    /// <summary>When true the inter-sample interval is fixed; delay range is ignored.</summary>
    public bool UseFixedInterval { get; init; }
    /// <summary>
    /// Used only when UseFixedInterval is true; otherwise the range min and max apply.
    /// </summary>
    public double FixedIntervalMinutes { get; init; }
    public double RangeMinMinutes { get; init; }
    public double RangeMaxMinutes { get; init; }
    /// <summary>
    /// Hours and minutes are given as separate values.
    /// </summary>
    public double DurationHours { get; init; }
    public double DurationMinutes { get; init; }

    // SID generation.
    public bool SidUseTimestamp { get; init; } = true;
    /// <summary>
    /// Starting counter for sequential sample ids when the timestamp is not used.
    /// </summary>
    public int SidFirstNumber { get; init; } = 1;
    public string SidPrefix { get; init; } = string.Empty;
    public string SidSuffix { get; init; } = string.Empty;
}
