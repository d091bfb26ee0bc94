namespace JalriRel.Models;

/// <summary>Optional NTE identifiers for QC OBX parsing (empty skips that NTE value).</summary>
public readonly record struct QcResultParseNteOptions(
    string RecvLotNteIdentifier = "",
    string RecvValidationLimitNteIdentifier = "");
