/*
 * Holds a parsed HL7 v2 message as its list of segments and derives header, acknowledgement and
 * summary values from them on each read. Lookups by segment name take the first match, and a
 * missing segment or field gives an empty string rather than an error. Summary reads the MSH-9
 * message code and hands off to one builder per message type, each pulling patient, order,
 * specimen, query or result fields to build a single log line.
 */
namespace JalriRel.Models;

/// <summary>
/// A parsed HL7 v2.x message.
/// </summary>
public sealed class Hl7Message
{
    /// <summary>
    /// Order matters: the name indexer returns only the first match, so a repeated MSH or PID adds
    /// only its first occurrence to the derived properties.
    /// </summary>
    public List<Hl7Segment> Segments { get; } = new();
    public string RawMessage { get; init; } = string.Empty;

    /// <summary>Returns the first segment with the given name, or null.</summary>
    public Hl7Segment? this[string name]
        => Segments.FirstOrDefault(s => s.Name == name);

    /// <summary>Returns all segments with the given name.</summary>
    public IEnumerable<Hl7Segment> All(string name)
        => Segments.Where(s => s.Name == name);

    /// <summary>
    /// MSH indices here are one below the HL7 field numbers because splitting on '|' uses up MSH-1
    /// itself, so index 8 is MSH-9 and index 2 is MSH-3.
    /// </summary>
    public string MessageCode    => this["MSH"]?.Component(8, 1) ?? string.Empty; // QBP, RSP, OML, ORU, ACK, OUL
    public string TriggerEvent   => this["MSH"]?.Component(8, 2) ?? string.Empty;
    public string MessageStructure => this["MSH"]?.Component(8, 3) ?? string.Empty;
    public string ControlId      => this["MSH"]?[9] ?? string.Empty;
    public string SendingApplication => this["MSH"]?[2] ?? string.Empty;
    public string SendingFacility    => this["MSH"]?[3] ?? string.Empty;
    public string ReceivingApplication => this["MSH"]?[4] ?? string.Empty;
    public string ReceivingFacility    => this["MSH"]?[5] ?? string.Empty;
    /// <summary>
    /// The "2.5.1" fallback applies only when there is no MSH segment; an MSH too short to hold the
    /// field gives an empty string from the segment indexer.
    /// </summary>
    public string Version        => this["MSH"]?[11] ?? "2.5.1";

    /// <summary>MSH-21 (Message Profile Identifier) — IPU No. selon BP.53.</summary>
    public string MessageProfileIdentifier => this["MSH"]?[20] ?? string.Empty;

    /// <summary>MSA-1 AckCode for ACK messages.</summary>
    public string AckCode        => this["MSA"]?[1] ?? string.Empty;
    /// <summary>
    /// Index 3 is MSA-3, the text message that goes with the MSA-1 code.
    /// </summary>
    public string AckText        => this["MSA"]?[3] ?? string.Empty;

    /// <summary>`QBP^Q11` / `OML^O33` / etc.</summary>
    public string MessageTypeLabel => $"{MessageCode}^{TriggerEvent}";

    /// <summary>One-line human-readable summary used in the exchange log.</summary>
    public string Summary()
    {
        // Unknown codes fall to the default arm; with no MSH at all this gives "^ []".
        return MessageCode switch
        {
            "QBP" => BuildQbpSummary(),
            "RSP" => BuildRspSummary(),
            "OML" => BuildOmlSummary(),
            "ORU" => BuildOruSummary(),
            "OUL" => BuildOulSummary(),
            "ACK" => $"ACK {AckCode} — {AckText}",
            _     => $"{MessageTypeLabel} [{ControlId}]"
        };
    }

    private string BuildQbpSummary()
    {
        var qpd    = this["QPD"];
        // The trimmed QPD-3 sample id is preferred; "?" appears only when QPD is missing, since a
        // present QPD with no field 2 gives an empty tag.
        var sampleId = qpd?[3]?.Trim() ?? string.Empty;
        if (!string.IsNullOrEmpty(sampleId))
            return $"Requête worklist — SID {sampleId}";
        var queryTag = qpd?[2] ?? "?";
        return $"Requête worklist — QueryTag: {queryTag}";
    }

    private string BuildRspSummary()
    {
        // The count uses the number of OBR segments; with none it falls back to QAK-4, and to "?"
        // only when there is no QAK either.
        var orders = All("OBR").Count();
        var qak    = this["QAK"];
        var count  = orders > 0 ? orders.ToString() : qak?[4] ?? "?";
        var pids = All("PID").ToList();
        // Up to three names are built from PID-5 family and given components, and "…" is appended
        // when there are more than three PIDs.
        var patientNames = pids.Take(3).Select(p => $"{p.Component(5, 1)} {p.Component(5, 2)}");
        var pList = string.Join(", ", patientNames);
        if (pids.Count > 3) pList += "…";
        // For SPM-2 "S1&LAB^X", the sub-component lookup gives "S1"; the fallback takes the raw
        // field text before the first '&'.
        var sid = this["SPM"]?.SubComponent(2, 1, 1);
        if (string.IsNullOrWhiteSpace(sid))
            sid = this["SPM"]?[2]?.Split('&')[0];
        if (!string.IsNullOrWhiteSpace(sid))
            return $"{count} analyse(s) — SID {sid.Trim()} — {pList}";
        return $"{count} analyse(s) — {pList}";
    }

    private string BuildOruSummary()
    {
        var pid      = this["PID"];
        var obr      = this["OBR"];
        var obxList  = All("OBX").ToList();
        // Trimming keeps a missing PID from showing as a lone space.
        var patient  = $"{pid?.Component(5, 1)} {pid?.Component(5, 2)}".Trim();
        var testCode = obr?.Component(4, 2) ?? "?";
        // Each of the first three OBX segments is shown as OBX-3.2=OBX-5 OBX-6, for example
        // "GLU=5.4 mmol/L", with no ellipsis for extra results.
        var results  = obxList.Take(3).Select(o => $"{o.Component(3, 2)}={o[5]} {o[6]}");
        return $"{patient} — {testCode} — {string.Join(", ", results)}";
    }

    private string BuildOulSummary()
    {
        var pid  = this["PID"];
        var spm  = this["SPM"];
        var obr  = this["OBR"];
        var obxList = All("OBX").ToList();
        var sid = spm?.SubComponent(2, 1, 1);
        if (string.IsNullOrEmpty(sid))
            sid = spm?[2]?.Split('&')[0].Trim().Trim('"') ?? string.Empty;
        var patient = $"{pid?.Component(5, 1)} {pid?.Component(5, 2)}".Trim();
        // The label is the patient name if there is one, otherwise "SP" plus the sample id, and
        // "[sans PID]" when both are empty.
        var who = string.IsNullOrEmpty(patient)
            ? (string.IsNullOrEmpty(sid) ? "[sans PID]" : $"SP {sid}")
            : patient;
        var testCode = obr?.Component(4, 2) ?? "?";
        var results  = obxList.Take(3).Select(o => $"{o.Component(3, 2)}={o[5]} {o[6]}");
        return $"{who} — {testCode} — {string.Join(", ", results)}";
    }

    /// <summary>Résumé OML : patient + prélèvement + tests demandés.</summary>
    private string BuildOmlSummary()
    {
        var pid  = this["PID"];
        var spm  = this["SPM"];
        var obrs = All("OBR").ToList();
        var patient = $"{pid?.Component(5, 1)} {pid?.Component(5, 2)}".Trim();
        var sid     = spm?.SubComponent(2, 1, 1);
        var tests   = obrs.Take(3).Select(o => $"{o.Component(4, 1)}^{o.Component(4, 2)}");
        var list    = string.Join(", ", tests);
        if (obrs.Count > 3) list += "…";
        // If SPM is missing, sid is null and the interpolation leaves that slot empty.
        return $"{patient} — {sid} — {obrs.Count} test(s) : {list}";
    }
}
