/*
 * Builds and reads the ASTM transmissions of the simulated peers. Records are assembled with Seg
 * from LabHl7Messages, where index 0 is the record type and index n is the field after the nth
 * '|', and are joined with CR. Records, F, Parts and Part split a transmission back using the same
 * indices, so what BuildQuery, BuildOrders and BuildResults write is what IsQuery, ParseOrders and
 * ParseResults read. CurrentConfig may be null, and then the optional fields stay empty.
 */
using JalriRel.Models;
using static JalriRel.Services.LabHl7Messages;

namespace JalriRel.Services;

/// <summary>
/// Transmissions ASTM LIS2-A2 des pairs simulés (H Q L, H P O L, H P O R L), enregistrements joints
/// par CR, et leur lecture.
/// </summary>
public static class LabAstmMessages
{
    /// <summary>
    /// The sender falls back to the protocol engine's application name when no ASTM sender id is
    /// set or the config is null. Field 13 is the local time as yyyyMMddHHmmss.
    /// </summary>
    private static string Header(ConnectionManager c)
    {
        var cfg = c.CurrentConfig;
        var sender = string.IsNullOrWhiteSpace(cfg?.AstmSenderId) ? c.ProtocolEngine.AppName : cfg.AstmSenderId.Trim();
        return Seg("H", (1, "\\^&"), (4, sender), (11, "P"), (12, cfg?.AstmHeaderVersion), (13, DateTime.Now.ToString("yyyyMMddHHmmss")));
    }

    /// <summary>
    /// With PlainCode the field is the bare code. Otherwise it is the code with three empty leading
    /// components, so GLU and Glucose give ^^^GLU^Glucose. The parsers still find GLU at index 0
    /// because Parts drops empty components.
    /// </summary>
    private static string TestId(ConnectionManager c, string code, string name) =>
        c.CurrentConfig?.AstmTestIdFormat == AstmTestIdFormat.PlainCode ? code : $"^^^{code}^{name}";

    private static string Patient(int n, string id, string last, string first, string maiden, string dob, string sex, string presc, string service) =>
        Seg("P", (1, n.ToString()), (2, id), (5, $"{last}^{first}"), (6, maiden), (7, dob), (8, sex), (13, presc), (25, service));

    public static string BuildQuery(ConnectionManager c, string? sampleId)
    {
        // A blank sample id or test code is sent as ALL, and IsQuery turns ALL back into a null
        // sample id.
        var code = c.CurrentConfig?.AstmWorklistQueryTestCode;
        return string.Join("\r", Header(c),
            Seg("Q", (1, "1"), (2, $"^{(string.IsNullOrWhiteSpace(sampleId) ? "ALL" : sampleId)}"),
                (4, $"^^^{(string.IsNullOrWhiteSpace(code) ? "ALL" : code)}"), (12, "O")),
            "L|1|N");
    }

    /// <summary>Commandes (O-26 = O, ou Q en réponse à une requête), un P par prélèvement.</summary>
    public static string BuildOrders(ConnectionManager c, IReadOnlyList<WorklistEntry> rows, string reportType)
    {
        var recs = new List<string> { Header(c) };
        var p = 0;
        // GroupBy keeps samples in order of first appearance, giving one P per sample numbered
        // from 1. Patient fields come from the first row of each group, and the O sequence
        // restarts at 1 under each P.
        foreach (var sample in rows.GroupBy(r => r.SampleId))
        {
            var f = sample.First();
            recs.Add(Patient(++p, f.PatientId, f.PatientLastName, f.PatientFirstName, f.PatientMaidenName, f.PatientDob, f.PatientSex, f.Prescripteur, f.Service));
            var o = 0;
            foreach (var r in sample)
                recs.Add(Seg("O", (1, (++o).ToString()), (2, r.SampleId), (4, TestId(c, r.TestCode, r.TestName)), (5, r.Priority),
                    (11, "N"), (13, r.ClinicalInfo), (15, r.SpecimenType), (25, reportType)));
        }
        recs.Add("L|1|N");
        return string.Join("\r", recs);
    }

    /// <summary>Résultats d'un prélèvement : H P (O R C*)+ L.</summary>
    public static string BuildResults(ConnectionManager c, IReadOnlyList<ReceivedResult> results, WorklistEntry? row)
    {
        var cfg = c.CurrentConfig;
        // results must not be empty. Without a worklist row, the first result supplies a minimal P
        // that holds only the patient id and name.
        var first = results[0];
        var recs = new List<string>
        {
            Header(c),
            row != null
                ? Patient(1, row.PatientId, row.PatientLastName, row.PatientFirstName, row.PatientMaidenName, row.PatientDob, row.PatientSex, row.Prescripteur, row.Service)
                : Seg("P", (1, "1"), (2, first.PatientId), (5, first.PatientName))
        };
        // Each result gets its own O, numbered from 1, followed by one R whose sequence is always
        // 1. O field 11 is Q for quality control and N otherwise.
        var o = 0;
        foreach (var r in results)
        {
            var test = TestId(c, r.TestCode, r.TestName);
            recs.Add(Seg("O", (1, (++o).ToString()), (2, r.SampleId), (4, test), (11, r.IsQualityControl ? "Q" : "N"), (25, "F")));
            recs.Add(Seg("R", (1, "1"), (2, test), (3, r.Value), (4, r.Unit), (5, r.ReferenceRange), (6, r.AbnormalFlag), (8, r.Status),
                (12, DateTime.Now.ToString("yyyyMMddHHmmss"))));
            // The C records are written as identifier^lot^level and identifier^annotation, and
            // ParseResults finds them by that first component.
            if (r.QcLot.Length > 0 || r.QcLevel.Length > 0)
                recs.Add(Seg("C", (1, "1"), (2, "I"), (3, $"{cfg?.RecvLotNteIdentifier}^{r.QcLot}^{r.QcLevel}"), (4, "G")));
            if (r.QcAnnotation.Length > 0)
                recs.Add(Seg("C", (1, "2"), (2, "I"), (3, $"{cfg?.RecvValidationLimitNteIdentifier}^{r.QcAnnotation}"), (4, "G")));
        }
        recs.Add("L|1|N");
        return string.Join("\r", recs);
    }

    /// <summary>
    /// Splits on CR or LF and skips empty lines and records with an empty type. Field 0 is then cut
    /// to its last character, so a frame-number prefix such as 2P becomes P; the arrays are
    /// modified in place.
    /// </summary>
    private static IEnumerable<string[]> Records(string message) =>
        message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split('|'))
            .Where(f => f[0].Length > 0)
            .Select(f => { f[0] = f[0][^1..]; return f; }); // un éventuel numéro de trame précède le type

    /// <summary>
    /// A null record or a missing field reads as empty, so parsers can read a P that has not been
    /// seen yet.
    /// </summary>
    private static string F(string[]? rec, int i) => rec != null && i < rec.Length ? rec[i] : string.Empty;

    private static string[] Parts(string field) => field.Split('^').Where(p => p.Length > 0).ToArray();

    private static string Part(string field, int i) { var p = Parts(field); return i < p.Length ? p[i] : string.Empty; }

    /// <summary>Vrai si la transmission contient un enregistrement Q ; l'échantillon vaut null pour « tous ».</summary>
    public static bool IsQuery(string message, out string? sampleId)
    {
        // Only the first Q record counts. Its sample id is the first non-empty component of field
        // 2, so ^S123 gives S123 and ^ALL gives null.
        var q = Records(message).FirstOrDefault(r => r[0] == "Q");
        var sid = q == null ? string.Empty : Part(F(q, 2), 0);
        sampleId = sid.Length == 0 || sid.Equals("ALL", StringComparison.OrdinalIgnoreCase) ? null : sid;
        return q != null;
    }

    public static List<WorklistEntry> ParseOrders(string message)
    {
        var list = new List<WorklistEntry>();
        string[]? p = null;
        foreach (var r in Records(message))
        {
            // The latest P applies to every following O, and an O before any P gets empty patient
            // fields.
            if (r[0] == "P") p = r;
            if (r[0] != "O") continue;
            // The sample id comes from field 2, else from field 3, and OrderId joins it with the
            // code, for example S1-GLU. A missing priority defaults to R and a missing specimen
            // type to BLD.
            var sid = Part(F(r, 2), 0);
            if (sid.Length == 0) sid = Part(F(r, 3), 0);
            var code = Part(F(r, 4), 0);
            list.Add(new WorklistEntry
            {
                OrderId = $"{sid}-{code}",
                SampleId = sid,
                PatientId = F(p, 2).Length > 0 ? F(p, 2) : F(p, 3),
                PatientLastName = F(p, 5).Split('^')[0],
                PatientFirstName = Part(F(p, 5), 1),
                PatientMaidenName = F(p, 6),
                PatientDob = F(p, 7),
                PatientSex = F(p, 8),
                Prescripteur = F(p, 13),
                Service = F(p, 25),
                TestCode = code,
                TestName = Part(F(r, 4), 1),
                Priority = F(r, 5).Length > 0 ? F(r, 5) : "R",
                ClinicalInfo = F(r, 13),
                SpecimenType = F(r, 15).Length > 0 ? F(r, 15) : "BLD"
            });
        }
        return list;
    }

    /// <summary>Résultats (un par R) ; les C qui suivent portent lot^niveau et limites du CQ.</summary>
    public static List<ReceivedResult> ParseResults(string message, QcResultParseNteOptions nte)
    {
        var list = new List<ReceivedResult>();
        string[]? p = null, o = null, res = null;
        var comments = new List<string[]>();

        // Turns the pending R into a result and clears it. For each configured identifier, the
        // first C whose field 3 starts with that identifier is used. The result counts as quality
        // control when O field 11 is Q or either comment is present. The annotation keeps every
        // component after the identifier, empty ones included.
        void Flush()
        {
            if (res == null) return;
            var lot = comments.FirstOrDefault(c => Is(F(c, 3).Split('^')[0], nte.RecvLotNteIdentifier));
            var limit = comments.FirstOrDefault(c => Is(F(c, 3).Split('^')[0], nte.RecvValidationLimitNteIdentifier));
            var sid = o == null ? string.Empty : Part(F(o, 2), 0);
            if (sid.Length == 0 && o != null) sid = Part(F(o, 3), 0);
            var code = Part(F(res, 2), 0);
            list.Add(new ReceivedResult
            {
                OrderId = $"{sid}-{code}",
                SampleId = sid,
                PatientId = F(p, 2).Length > 0 ? F(p, 2) : F(p, 3),
                PatientName = string.Join(' ', Parts(F(p, 5))),
                ObxSetId = F(res, 1),
                TestCode = code,
                TestName = Part(F(res, 2), 1),
                Value = F(res, 3),
                Unit = F(res, 4),
                ReferenceRange = F(res, 5),
                AbnormalFlag = F(res, 6).Length > 0 ? F(res, 6) : "N",
                Status = F(res, 8).Length > 0 ? F(res, 8) : "F",
                IsQualityControl = (o != null && F(o, 11) == "Q") || lot != null || limit != null,
                QcLot = lot == null ? string.Empty : Part(F(lot, 3), 1),
                QcLevel = lot == null ? string.Empty : Part(F(lot, 3), 2),
                QcAnnotation = limit == null ? string.Empty : string.Join('^', F(limit, 3).Split('^').Skip(1))
            });
            res = null;
            comments.Clear();
        }

        foreach (var r in Records(message))
        {
            // A C attaches only while an R is pending. Any other record, or a C with no pending R,
            // first flushes that R, so several R under one O each yield a result.
            if (r[0] == "C" && res != null) { comments.Add(r); continue; }
            Flush();
            switch (r[0])
            {
                case "P": p = r; break;
                case "O": o = r; break;
                case "R": res = r; break;
            }
        }
        // Emits the last R, since no later record flushed it.
        Flush();
        return list;
    }
}
