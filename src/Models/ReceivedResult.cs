namespace JalriRel.Models;

/// <summary>
/// A result extracted from an ORU message.
/// </summary>
public sealed class ReceivedResult
{
    public string OrderId { get; init; } = string.Empty;
    public string SampleId { get; init; } = string.Empty;
    public string PatientId { get; init; } = string.Empty;
    public string PatientName { get; init; } = string.Empty;
    public string ObxSetId { get; init; } = string.Empty;
    public string TestCode { get; init; } = string.Empty;
    public string TestName { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public string ReferenceRange { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "N" and status to "F", so a result without those fields counts as normal and
    /// final.
    /// </summary>
    public string AbnormalFlag { get; init; } = "N";
    /// <summary>Libellé lisible du flag issu du catalogue, ou chaîne vide si inconnu.</summary>
    public string AbnormalFlagDescription { get; init; } = string.Empty;
    public string Status { get; init; } = "F";
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public bool IsQualityControl { get; init; }
    /// <summary>Free-text QC annotation when present.</summary>
    public string QcAnnotation { get; init; } = string.Empty;
    /// <summary>QC lot; chart shows em dash when blank.</summary>
    public string QcLot { get; init; } = string.Empty;
    /// <summary>QC level; same pattern as <see cref="QcLot"/>.</summary>
    public string QcLevel { get; init; } = string.Empty;

    /// <summary>The reference range up to the first <c>\S\</c> separator; the whole range when
    /// there is none or it starts the text.</summary>
    public string ReferenceRangeDisplay
    {
        get
        {
            if (string.IsNullOrEmpty(ReferenceRange))
                return ReferenceRange;
            int cut = ReferenceRange.IndexOf(@"\S\", StringComparison.Ordinal);
            // A cut at index 0 keeps the whole text, so the display never turns empty.
            return cut > 0 ? ReferenceRange[..cut] : ReferenceRange;
        }
    }

    /// <summary>Null when OBX-7 bounds or the value are unusable and OBX-8 alone should drive highlight.</summary>
    public bool? IsOutsideReferenceRange
    {
        get
        {
            // Any unusable part returns null, leaving colouring to the OBX-8 flag.
            if (!TryParseReferenceBounds(ReferenceRange, out var low, out var high))
                return null;
            if (!TryParseNumericValue(Value, out var v))
                return null;
            if (double.IsNaN(v) || double.IsInfinity(v))
                return null;
            // Bounds are inclusive: with "3.5-5.0", 5.0 is inside and 5.1 is outside.
            return v < low || v > high;
        }
    }

    /// <summary>Whether this result is flagged abnormal (OBX-8 non-normal).</summary>
    public bool IsAbnormal =>
        AbnormalFlag is "H" or "L" or "A" or "C";

    /// <summary>
    /// Colours for OBX-8 flags alone; unknown or normal flags get the neutral dark tone.
    /// </summary>
    private string AbnormalFlagColorFallback => AbnormalFlag switch
    {
        "H" => "#DC2626",
        "L" => "#2563EB",
        "A" or "C" => "#D97706",
        _ => "#1F2937"
    };

    /// <summary>Palette for dashboard value highlight when OBX-7 is parseable and OBX-5 is numeric; otherwise OBX-8 flag bucket.</summary>
    public string AbnColor
    {
        get
        {
            // The numeric range check outranks OBX-8; an in-range value shows green even when
            // flagged.
            var oob = IsOutsideReferenceRange;
            if (oob is true)
                return "#DC2626";
            if (oob is false)
                return "#059669";
            return AbnormalFlagColorFallback;
        }
    }

    /// <summary>Palette used for badge backgrounds in the results grid.</summary>
    public string AbnBadgeColor
    {
        get
        {
            var oob = IsOutsideReferenceRange;
            if (oob is true)
                return "#DC2626";
            // An in-range value still takes its flag colour when OBX-8 says abnormal; only a clear
            // out-of-range result forces red.
            return IsAbnormal ? AbnormalFlagColorFallback : "#10B981";
        }
    }

    /// <summary>Human-readable OBX-11 status code.</summary>
    public string StatusLabel => Status switch
    {
        "F" => "Final",
        "P" => "Prélim.",
        "C" => "Corrigé",
        "X" => "Annulé",
        _ => Status
    };

    /// <summary>Returns a copy with the abnormal flag description from the user's flag catalog.</summary>
    public ReceivedResult WithAbnormalFlagDescription(string description) => new()
    {
        OrderId = OrderId,
        SampleId = SampleId,
        PatientId = PatientId,
        PatientName = PatientName,
        ObxSetId = ObxSetId,
        TestCode = TestCode,
        TestName = TestName,
        Value = Value,
        Unit = Unit,
        ReferenceRange = ReferenceRange,
        AbnormalFlag = AbnormalFlag,
        AbnormalFlagDescription = description,
        Status = Status,
        Timestamp = Timestamp,
        IsQualityControl = IsQualityControl,
        QcAnnotation = QcAnnotation,
        QcLot = QcLot,
        QcLevel = QcLevel
    };

    private static bool TryParseReferenceBounds(string raw, out double low, out double high)
    {
        high = low = 0;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var t = raw.Trim();
        // Only the part before the first \S\ separator gives the bounds.
        var idx = t.IndexOf("\\S\\", StringComparison.Ordinal);
        if (idx >= 0)
            t = t[..idx].Trim();
        if (t.Length == 0)
            return false;
        var dash = t.IndexOf('-');
        // The dash must split two non-empty parts, so a range such as "-1-3" or "<5" is rejected.
        if (dash <= 0 || dash >= t.Length - 1)
            return false;
        // Decimal commas become points so "3,5-5,0" parses with invariant culture.
        var leftPart = t[..dash].Trim().Replace(',', '.');
        var rightPart = t[(dash + 1)..].Trim().Replace(',', '.');
        if (!double.TryParse(leftPart, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out low))
            return false;
        if (!double.TryParse(rightPart, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out high))
            return false;
        // Reversed bounds are swapped, so "10-2" reads as 2 to 10.
        if (low > high)
            (low, high) = (high, low);
        return true;
    }

    private static bool TryParseNumericValue(string raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        // Decimal comma accepted, e.g. "4,2" reads as 4.2; values like "<0.5" fail and give null.
        var t = raw.Trim().Replace(',', '.');
        return double.TryParse(t, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}
