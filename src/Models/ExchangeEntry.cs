using JalriRel.Hl7;

namespace JalriRel.Models;

/// <summary>
/// A structured record of a message exchange (sent or received) for the exchange log.
/// </summary>
public sealed class ExchangeEntry
{
    /// <summary>
    /// Local wall-clock time taken when the entry is built, not the time carried inside the
    /// message.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public ExchangeDirection Direction { get; init; }
    public string MessageType { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string RawHl7 { get; init; } = string.Empty;
    /// <summary>
    /// Both flags derive from Direction, so a value other than Sent or Received leaves both false.
    /// </summary>
    public bool IsSent => Direction == ExchangeDirection.Sent;
    public bool IsReceived => Direction == ExchangeDirection.Received;

    /// <summary>
    /// Numéro de canal LIS↔Automate (dual).
    /// </summary>
    public int Channel { get; init; }

    /// <summary>Parsed HL7 message (null for non-HL7 broker entries).</summary>
    public Hl7Message? Parsed { get; init; }
}
