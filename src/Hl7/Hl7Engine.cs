using System.Globalization;
using JalriRel.Models;

namespace JalriRel.Hl7;

/// <summary>Identités MSH et options RCP lues dans la configuration courante ; construction des ACK.</summary>
public sealed class Hl7Engine(Func<ConnectionConfig?> config)
{
    private static int _sequence;

    public string AppName => Pick(config()?.SendingApplication, "JALRIREL");
    public string AppFacility => Pick(config()?.SendingFacility, "LAB");
    public string CharacterSet => config()?.CharacterSet ?? "UNICODE UTF-8";
    public string RcpPriority => config()?.RcpPriority ?? "I";
    public string RcpResponseModality => config()?.RcpResponseModality ?? "R";
    public string OmlMessageProfileIdentifier => config()?.OmlMessageProfileIdentifier ?? "LAB-28^IHE";

    internal static string Pick(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>ACK d'un message reçu ; AE (identifiant vide) quand le message n'a pas de MSH.</summary>
    public string BuildAck(Hl7Message received, string code = "AA", string? text = null)
    {
        if (received["MSH"] is null)
        {
            code = "AE";
            text ??= "Message illisible";
        }
        var msh = $"MSH|^~\\&|{AppName}|{AppFacility}|{received.SendingApplication}|{received.SendingFacility}|{Timestamp()}||ACK^{received.TriggerEvent}^ACK|{NewControlId()}|P|2.5.1|||NE|NE||{CharacterSet}";
        return $"{msh}\rMSA|{code}|{received.ControlId}" + (text is null ? "" : $"|{text}");
    }

    public string NewControlId() =>
        DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + (Interlocked.Increment(ref _sequence) % 100).ToString("D2");

    public string Timestamp() => DateTime.Now.ToString("yyyyMMddHHmmsszzz", CultureInfo.InvariantCulture).Replace(":", "");
}
