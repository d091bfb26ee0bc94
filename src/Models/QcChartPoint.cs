namespace JalriRel.Models;

/// <summary>
/// One plotted point on the QC time-series chart. Points sharing the same (TestCode, SampleId)
/// pair form one line series.
/// </summary>
public sealed class QcChartPoint
{
    /// <summary>
    /// TestCode and SampleId together form SeriesKey, one line and colour per pair.
    /// </summary>
    public string TestCode { get; init; } = string.Empty;
    public string TestName { get; init; } = string.Empty;
    public string SampleId { get; init; } = string.Empty;
    public string OrderId { get; init; } = string.Empty;
    /// <summary>
    /// Orders points within a series alongside Timestamp.
    /// </summary>
    public int RunIndex { get; init; }
    public DateTime Timestamp { get; init; }
    /// <summary>Numeric reading used as the Y-axis value, or null when the OBX value is non-numeric (qualitative QC).</summary>
    public double? NumericValue { get; init; }
    /// <summary>
    /// Kept even when NumericValue is null so qualitative QC stays visible in tooltips.
    /// </summary>
    public string ValueRaw { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public string ReferenceRange { get; init; } = string.Empty;
    /// <summary>Optional QC lot identifier.</summary>
    public string QcLot { get; init; } = string.Empty;
    /// <summary>Optional QC level.</summary>
    public string QcLevel { get; init; } = string.Empty;
    /// <summary>Effective OBX-8 abnormal flag codes for this point.</summary>
    public string AbnormalFlag { get; init; } = string.Empty;
    /// <summary>Readable labels matching the catalog names of each effective OBX-8 flag code.</summary>
    public string AbnormalFlagDescription { get; init; } = string.Empty;
    /// <summary>Composite palette key: one color per (test, sample) pair.</summary>
    public string SeriesKey => TestCode + "|" + SampleId;
    /// <summary>Display label shown in the chart legend.</summary>
    public string LegendLabel => string.IsNullOrEmpty(TestName)
        ? $"{TestCode} — {SampleId}"
        : $"{TestCode} — {TestName} ({SampleId})";
    /// <summary>Text shown for tooltip and inspector; em-dash when no lot is recorded.</summary>
    public string LotDisplay => string.IsNullOrWhiteSpace(QcLot) ? "—" : QcLot.Trim();
    /// <summary>
    /// OBX-11 result status carried as received.
    /// </summary>
    public string Status { get; init; } = string.Empty;
}
