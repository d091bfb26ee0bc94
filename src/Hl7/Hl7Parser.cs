using JalriRel.Models;

namespace JalriRel.Hl7;

/// <summary>Découpe un message HL7 en segments (séparateurs CR et/ou LF, lignes vides ignorées).</summary>
public static class Hl7Parser
{
    public static Hl7Message Parse(string raw)
    {
        var message = new Hl7Message { RawMessage = raw };
        foreach (var line in raw.Split(['\r', '\n']).Where(l => !string.IsNullOrWhiteSpace(l)))
            message.Segments.Add(new Hl7Segment(line));
        return message;
    }
}
