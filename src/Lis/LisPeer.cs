using JalriRel.Hl7;
using JalriRel.Models;
using JalriRel.Services;
using JalriRel.ViewModels;

namespace JalriRel.Lis;

/// <summary>
/// Comportement du LIS simulé : répond aux requêtes worklist (RSP^K11 / commandes ASTM), pousse ses
/// commandes (OML^O33 / ASTM) et reçoit les résultats (OUL^R22, ORU^R01, enregistrements R).
/// </summary>
public sealed class LisPeer
{
    private readonly SessionViewModel _session;

    public LisPeer(SessionViewModel session) => _session = session;

    public async Task<IReadOnlyList<string>> HandleAsync(string message)
    {
        var c = _session.Connection;
        if (_session.IsAstm)
        {
            if (LabAstmMessages.IsQuery(message, out var astmSid))
                return [LabAstmMessages.BuildOrders(c, await _session.OnUi(() => TakeOrders(astmSid)), "Q")];
            await StoreResultsAsync(LabAstmMessages.ParseResults(message, _session.Config.QcNteOptions));
            return [];
        }

        var msg = Hl7Parser.Parse(message);
        switch (msg.MessageCode)
        {
            case "QBP":
                var sid = msg["QPD"]?.Component(3, 1).Trim();
                return [LabHl7Messages.BuildRsp(c, msg, await _session.OnUi(() => TakeOrders(sid)))];
            case "OUL":
            case "ORU":
                await StoreResultsAsync(LabHl7Messages.ParseResults(msg, _session.Config.QcNteOptions));
                break;
        }
        return [c.Hl7Engine.BuildAck(msg, "AA")];
    }

    /// <summary>
    /// Commandes répondues : celles du SID demandé sans résultat, ou toutes les nouvelles (NW) pour
    /// une requête globale ; elles passent à SC.
    /// </summary>
    private List<WorklistEntry> TakeOrders(string? sampleId)
    {
        var all = string.IsNullOrEmpty(sampleId) || sampleId is "*" or "ALL";
        var rows = _session.ServerWorklist
            .Where(e => all ? e.Status == "NW" : string.Equals(e.SampleId, sampleId, StringComparison.OrdinalIgnoreCase) && e.Status != "CM")
            .ToList();
        foreach (var r in rows) r.Status = "SC";
        _session.Log(LogLevel.Info, $"Requête worklist {(all ? "globale" : sampleId)} : {rows.Count} commande(s) répondue(s).");
        return rows;
    }

    private async Task StoreResultsAsync(List<ReceivedResult> results)
    {
        if (results.Count == 0) return;
        var flags = new Hl70078FlagsStore().GetDefinitions();
        await _session.OnUi(() =>
        {
            foreach (var r in results)
            {
                var stored = r.WithAbnormalFlagDescription(LabHl7Messages.DescribeFlags(r.AbnormalFlag, flags));
                _session.Results.Add(stored);
                if (stored.IsQualityControl)
                    _session.QcPoints.Add(new QcChartPoint
                    {
                        TestCode = stored.TestCode, TestName = stored.TestName, SampleId = stored.SampleId, OrderId = stored.OrderId,
                        RunIndex = _session.QcPoints.Count(p => p.TestCode == stored.TestCode && p.SampleId == stored.SampleId) + 1,
                        Timestamp = stored.Timestamp, ValueRaw = stored.Value, Unit = stored.Unit, ReferenceRange = stored.ReferenceRange,
                        NumericValue = double.TryParse(stored.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null,
                        QcLot = stored.QcLot, QcLevel = stored.QcLevel, AbnormalFlag = stored.AbnormalFlag,
                        AbnormalFlagDescription = stored.AbnormalFlagDescription, Status = stored.Status
                    });
                foreach (var row in _session.ServerWorklist.Where(e =>
                             string.Equals(e.SampleId, r.SampleId, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(e.TestCode, r.TestCode, StringComparison.OrdinalIgnoreCase)))
                    row.Status = "CM";
            }
            _session.RefreshWorklistGroups();
            _session.Log(LogLevel.Success, $"{results.Count} résultat(s) reçu(s) ({string.Join(", ", results.Select(r => r.SampleId).Distinct())}).");
        });
    }

    /// <summary>Envoie les commandes : un OML^O33 par prélèvement (HL7) ou une transmission ASTM ; les lignes envoyées sans résultat passent à SC.</summary>
    public async Task PushOrdersAsync(IReadOnlyList<WorklistEntry> rows, CancellationToken ct)
    {
        if (rows.Count == 0) return;
        var c = _session.Connection;
        if (_session.IsAstm)
        {
            if (await c.SendAsync(LabAstmMessages.BuildOrders(c, rows, "O"), ct))
                await _session.OnUi(() => { foreach (var r in rows.Where(r => r.Status != "CM")) r.Status = "SC"; });
            else
                _session.Log(LogLevel.Warning, "Lien inactif : commandes non envoyées.");
            return;
        }
        foreach (var sample in rows.GroupBy(r => r.SampleId))
        {
            var list = sample.ToList();
            var reply = await _session.RequestAsync(LabHl7Messages.BuildOml(c, list), ct);
            if (reply == null) continue;
            var ack = Hl7Parser.Parse(reply).AckCode;
            if (ack is "AA" or "CA")
                await _session.OnUi(() => { foreach (var r in list.Where(r => r.Status != "CM")) r.Status = "SC"; });
            else
                _session.Log(LogLevel.Warning, $"OML {sample.Key} : accusé {ack}.");
        }
    }
}
