namespace JalriRel.Models;

/// <summary>User-defined HL7 abnormal flag code and display label.</summary>
public sealed class Hl7AbnormalFlagDefinition
{
    /// <summary>
    /// Code as written to OBX-8; the description is the label shown for it.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
