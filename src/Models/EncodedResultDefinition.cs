namespace JalriRel.Models;

/// <summary>A single allowed value for an Encoded pilot — valeur brute HL7 (OBX-5) et libellé lisible.</summary>
public sealed class EncodedResultDefinition
{
    /// <summary>
    /// Raw OBX-5 text sent for this choice; the description is only the readable label beside it.
    /// </summary>
    public string Value { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>Flag HL7 propre à cette valeur encodée (OBX-8). Vide = hérite du flag du pilote.</summary>
    public string AbnormalFlag { get; set; } = string.Empty;
}
