/*
 * Builds and reads the HL7 messages of the simulated peers: a worklist query, its response, orders
 * and results. Segments are assembled with Seg, where index n is field n, joined with CR and
 * preceded by the header written by Msh from the HL7 engine and the current config. OrderBody is
 * shared by the response and the order message. The parsers walk the segments in order and keep
 * the latest PID, SPM and OBR as context for each OBR or OBX they turn into a row. Seg and Is also
 * serve the ASTM code.
 */
using JalriRel.Models;

namespace JalriRel.Services;

/// <summary>
/// Messages HL7 LAB-27/28/29 des pairs simulés (QBP^Q11, RSP^K11, OML^O33, OUL^R22) et leur lecture.
/// </summary>
public static class LabHl7Messages
{
    /// <summary>Segment (ou enregistrement ASTM) à partir de champs indexés ; les autres restent vides.</summary>
    internal static string Seg(string name, params (int Index, string? Value)[] fields)
    {
        // The array is sized by the highest index, so Seg("SAC", (3, id)) yields SAC|||id. Unset
        // fields and null values become empty, and a repeated index keeps its last value.
        var parts = new string?[fields.Max(f => f.Index) + 1];
        parts[0] = name;
        foreach (var (i, v) in fields) parts[i] = v;
        return string.Join("|", parts.Select(p => p ?? string.Empty));
    }

    /// <summary>
    /// MSH is written as literal text because MSH-1 is the field separator itself. The receiving
    /// application and facility come from the config and are empty when it is null. MSH-15 is NE,
    /// MSH-16 is AL, MSH-18 holds the character set and MSH-21 the profile.
    /// </summary>
    private static string Msh(ConnectionManager c, string type, string profile)
    {
        var e = c.Hl7Engine;
        var cfg = c.CurrentConfig;
        return $"MSH|^~\\&|{e.AppName}|{e.AppFacility}|{cfg?.ReceivingApplication}|{cfg?.ReceivingFacility}|{e.Timestamp()}||{type}|{e.NewControlId()}|P|2.5.1|||NE|AL||{e.CharacterSet}|||{profile}";
    }

    private static string Join(IEnumerable<string> segments) => string.Join("\r", segments);

    /// <summary>
    /// The QPD query tag is QT plus the value of a second NewControlId call, and RCP asks for at
    /// most 50 records.
    /// </summary>
    public static string BuildQbp(ConnectionManager c, string? sampleId) => Join(
    [
        Msh(c, "QBP^Q11^QBP_Q11", "LAB-27^IHE"),
        $"QPD|WOS^Work Order Step^IHE_LABTF|QT{c.Hl7Engine.NewControlId()}|{sampleId}",
        $"RCP|{c.Hl7Engine.RcpPriority}|50^RD|{c.Hl7Engine.RcpResponseModality}"
    ]);

    /// <summary>
    /// The response acknowledges the query's control id with AA and echoes its query tag in QAK and
    /// its QPD, or a bare QPD when there is none. NF is reported when there are no rows, and the
    /// hit counts use rows, not samples.
    /// </summary>
    public static string BuildRsp(ConnectionManager c, Hl7Message query, IReadOnlyList<WorklistEntry> rows)
    {
        var segs = new List<string>
        {
            Msh(c, "RSP^K11^RSP_K11", "LAB-27^IHE"),
            $"MSA|AA|{query.ControlId}",
            $"QAK|{query["QPD"]?[2]}|{(rows.Count > 0 ? "OK" : "NF")}|WOS^Work Order Step^IHE_LABTF|{rows.Count}|{rows.Count}|0",
            query["QPD"]?.Raw ?? "QPD"
        };
        foreach (var sample in rows.GroupBy(r => r.SampleId))
            segs.AddRange(OrderBody(sample.ToList()));
        return Join(segs);
    }

    /// <summary>
    /// Patient and specimen segments come from the first row, so sampleRows should hold a single
    /// sample.
    /// </summary>
    public static string BuildOml(ConnectionManager c, IReadOnlyList<WorklistEntry> sampleRows) =>
        Join(new[] { Msh(c, "OML^O33^OML_O33", c.Hl7Engine.OmlMessageProfileIdentifier) }.Concat(OrderBody(sampleRows)));

    /// <summary>
    /// Because this is an iterator, rows[0] is read only when it is enumerated; rows must not be
    /// empty. Each row adds ORC, TQ1 and OBR, with the OBR set id counting from 1, at the positions
    /// ParseOrders reads back.
    /// </summary>
    private static IEnumerable<string> OrderBody(IReadOnlyList<WorklistEntry> rows)
    {
        var f = rows[0];
        yield return Seg("PID", (1, "1"), (3, f.PatientId), (5, $"{f.PatientLastName}^{f.PatientFirstName}^^^^^L"),
            (6, f.PatientMaidenName), (7, f.PatientDob), (8, f.PatientSex));
        yield return Seg("PV1", (1, "1"), (2, "N"), (3, f.Service), (7, f.Prescripteur));
        yield return Seg("SPM", (1, "1"), (2, f.SampleId), (4, f.SpecimenType), (11, "P^Patient Specimen^HL70369"));
        yield return Seg("SAC", (3, f.SampleId));
        var i = 0;
        foreach (var r in rows)
        {
            yield return Seg("ORC", (1, "NW"), (2, r.OrderId), (4, r.SampleId));
            yield return Seg("TQ1", (1, "1"), (9, r.Priority));
            yield return Seg("OBR", (1, (++i).ToString()), (2, r.OrderId), (4, $"{r.TestCode}^{r.TestName}^L"),
                (13, r.ClinicalInfo), (16, r.Prescripteur));
        }
    }

    /// <summary>OUL^R22 des résultats d'un prélèvement ; <paramref name="row"/> donne le patient.</summary>
    public static string BuildOul(ConnectionManager c, IReadOnlyList<ReceivedResult> results, WorklistEntry? row)
    {
        // results must not be empty. If any result is quality control, SPM-11 marks the whole
        // specimen as a control specimen.
        var first = results[0];
        var cfg = c.CurrentConfig;
        var qc = results.Any(r => r.IsQualityControl);
        var segs = new List<string>
        {
            Msh(c, "OUL^R22^OUL_R22", "LAB-29^IHE"),
            row != null
                ? Seg("PID", (1, "1"), (3, row.PatientId), (5, $"{row.PatientLastName}^{row.PatientFirstName}^^^^^L"), (7, row.PatientDob), (8, row.PatientSex))
                : Seg("PID", (1, "1"), (3, first.PatientId), (5, first.PatientName)),
            Seg("SPM", (1, "1"), (2, first.SampleId), (4, row?.SpecimenType), (11, qc ? "Q^Control specimen^HL70369" : "P^Patient Specimen^HL70369")),
            Seg("SAC", (3, first.SampleId))
        };
        var i = 0;
        foreach (var r in results)
        {
            i++;
            // A decimal comma is accepted: 5,4 is typed NM, while positif is typed ST.
            var numeric = double.TryParse(r.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _);
            segs.Add(Seg("OBR", (1, i.ToString()), (2, r.OrderId), (4, $"{r.TestCode}^{r.TestName}^L")));
            segs.Add(Seg("ORC", (1, "SC"), (2, r.OrderId), (5, "CM")));
            // A ^ in the unit is escaped as \S\ so it is not read as a component separator, and
            // ParseResults undoes this.
            segs.Add(Seg("OBX", (1, "1"), (2, numeric ? "NM" : "ST"), (3, $"{r.TestCode}^{r.TestName}^L"), (4, "1"), (5, r.Value),
                (6, r.Unit.Replace("^", @"\S\")), (7, r.ReferenceRange), (8, r.AbnormalFlag), (11, r.Status), (14, c.Hl7Engine.Timestamp())));
            // NTE-3 holds lot^level or the annotation, and NTE-4 holds the configured identifier
            // that ParseResults matches.
            if (r.QcLot.Length > 0 || r.QcLevel.Length > 0)
                segs.Add(Seg("NTE", (1, "1"), (3, $"{r.QcLot}^{r.QcLevel}"), (4, cfg?.RecvLotNteIdentifier)));
            if (r.QcAnnotation.Length > 0)
                segs.Add(Seg("NTE", (1, "2"), (3, r.QcAnnotation), (4, cfg?.RecvValidationLimitNteIdentifier)));
        }
        return Join(segs);
    }

    /// <summary>Commandes portées par un OML^O33 ou un RSP^K11 (une ligne par OBR).</summary>
    public static List<WorklistEntry> ParseOrders(Hl7Message m)
    {
        var list = new List<WorklistEntry>();
        Hl7Segment? pid = null, pv1 = null;
        string sid = string.Empty, specimen = "BLD", priority = "R";
        foreach (var s in m.Segments)
        {
            switch (s.Name)
            {
                // A new PID drops the previous PV1, so one patient's visit is not applied to the
                // next patient. Sample id, specimen type and priority persist until another SPM or
                // TQ1 replaces them.
                case "PID": pid = s; pv1 = null; break;
                case "PV1": pv1 = s; break;
                case "SPM":
                    sid = s.SubComponent(2, 1, 1);
                    specimen = s.Component(4, 1);
                    break;
                case "TQ1": priority = s.Component(9, 1); break;
                // The order id comes from OBR-2, else sample-code. The prescriber comes from
                // OBR-16, else PV1-7.
                case "OBR":
                    var code = s.Component(4, 1);
                    var order = s.Component(2, 1);
                    list.Add(new WorklistEntry
                    {
                        OrderId = order.Length > 0 ? order : $"{sid}-{code}",
                        SampleId = sid,
                        PatientId = pid?.Component(3, 1) ?? string.Empty,
                        PatientLastName = pid?.Component(5, 1) ?? string.Empty,
                        PatientFirstName = pid?.Component(5, 2) ?? string.Empty,
                        PatientMaidenName = pid?.Component(6, 1) ?? string.Empty,
                        PatientDob = pid?[7] ?? string.Empty,
                        PatientSex = pid?[8] ?? string.Empty,
                        Service = pv1?.Component(3, 1) ?? string.Empty,
                        SpecimenType = specimen.Length > 0 ? specimen : "BLD",
                        Priority = priority.Length > 0 ? priority : "R",
                        TestCode = code,
                        TestName = s.Component(4, 2),
                        ClinicalInfo = s[13],
                        Prescripteur = s[16].Length > 0 ? s[16] : pv1?[7] ?? string.Empty
                    });
                    break;
            }
        }
        return list;
    }

    /// <summary>
    /// Résultats d'un OUL^R22 ou ORU^R01 (un par OBX) ; les NTE qui suivent un OBX portent le lot
    /// (lot^niveau) et les limites de validation du contrôle qualité.
    /// </summary>
    public static List<ReceivedResult> ParseResults(Hl7Message m, QcResultParseNteOptions nte)
    {
        var list = new List<ReceivedResult>();
        Hl7Segment? pid = null, obr = null, obx = null;
        string sid = string.Empty;
        var qcSpecimen = false;
        var notes = new List<Hl7Segment>();

        // Emits the pending OBX, taking lot and level or the annotation from the first NTE whose
        // NTE-4 matches each identifier. The sample id falls back to OBR-3 when no SPM gave one,
        // and the flag and status default to N and F.
        void Flush()
        {
            if (obx == null) return;
            var lot = notes.FirstOrDefault(n => Is(n.Component(4, 1), nte.RecvLotNteIdentifier));
            var limit = notes.FirstOrDefault(n => Is(n.Component(4, 1), nte.RecvValidationLimitNteIdentifier));
            list.Add(new ReceivedResult
            {
                OrderId = obr?.Component(2, 1) ?? string.Empty,
                SampleId = sid.Length > 0 ? sid : obr?.Component(3, 1) ?? string.Empty,
                PatientId = pid?.Component(3, 1) ?? string.Empty,
                PatientName = $"{pid?.Component(5, 1)} {pid?.Component(5, 2)}".Trim(),
                ObxSetId = obx[1],
                TestCode = obx.Component(3, 1),
                TestName = obx.Component(3, 2),
                Value = obx[5],
                Unit = obx.Component(6, 1).Replace(@"\S\", "^"),
                ReferenceRange = obx[7],
                AbnormalFlag = obx[8].Length > 0 ? obx[8] : "N",
                Status = obx[11].Length > 0 ? obx[11] : "F",
                IsQualityControl = qcSpecimen || lot != null || limit != null,
                QcLot = lot?.Component(3, 1) ?? string.Empty,
                QcLevel = lot?.Component(3, 2) ?? string.Empty,
                QcAnnotation = limit?[3] ?? string.Empty
            });
            obx = null;
            notes.Clear();
        }

        foreach (var s in m.Segments)
        {
            // Any segment other than an NTE ends the pending OBX's notes and emits it; the Flush
            // after the loop emits the last one.
            if (s.Name == "NTE" && obx != null) { notes.Add(s); continue; }
            Flush();
            switch (s.Name)
            {
                case "PID": pid = s; break;
                case "SPM":
                    sid = s.SubComponent(2, 1, 1);
                    // A Q role marks the results that follow as quality control until the next
                    // SPM.
                    qcSpecimen = s.Component(11, 1) == "Q";
                    break;
                case "OBR": obr = s; break;
                case "OBX": obx = s; break;
            }
        }
        Flush();
        return list;
    }

    /// <summary>
    /// An empty identifier never matches, so an identifier left unset never picks up a note. Both
    /// sides are trimmed and compared without regard to case.
    /// </summary>
    internal static bool Is(string value, string identifier) =>
        identifier.Length > 0 && string.Equals(value.Trim(), identifier.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Libellés du catalogue 0078 pour les codes d'un OBX-8 (répétitions ~).</summary>
    public static string DescribeFlags(string flag, IReadOnlyList<Hl7AbnormalFlagDefinition> catalogue) =>
        string.Join(", ", flag.Split('~', '\\')
            .Select(code => catalogue.FirstOrDefault(d => string.Equals(d.Value, code, StringComparison.OrdinalIgnoreCase))?.Description)
            .Where(d => !string.IsNullOrEmpty(d)));
}
