using JalriRel.Hl7;
using JalriRel.Models;
using JalriRel.Services;
using JalriRel.ViewModels;

namespace JalriRel.Automates;

/// <summary>
/// Comportement de l'automate simulé : accuse et range les commandes reçues (OML^O33 / ASTM),
/// interroge le LIS (QBP^Q11 / ASTM Q) et envoie ses résultats (OUL^R22 / ASTM R).
/// </summary>
public sealed class AutomatePeer
{
    private readonly SessionViewModel _session;

    public AutomatePeer(SessionViewModel session) => _session = session;

    public async Task<IReadOnlyList<string>> HandleAsync(string message)
    {
        if (_session.IsAstm)
        {
            await AddOrdersAsync(LabAstmMessages.ParseOrders(message));
            return [];
        }
        var msg = Hl7Parser.Parse(message);
        if (msg.MessageCode is "OML" or "RSP")
            await AddOrdersAsync(LabHl7Messages.ParseOrders(msg));
        return [_session.Connection.Hl7Engine.BuildAck(msg, "AA")];
    }

    /// <summary>Range les commandes dans la worklist ; une commande déjà connue (même OrderId) prend les champs reçus et garde son statut.</summary>
    private Task<List<WorklistEntry>> AddOrdersAsync(List<WorklistEntry> orders) => _session.OnUi(() =>
    {
        var kept = new List<WorklistEntry>();
        foreach (var o in orders)
        {
            var known = _session.ServerWorklist.FirstOrDefault(e => string.Equals(e.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase));
            if (known == null) _session.ServerWorklist.Add(o);
            else { o.Status = known.Status; _session.ServerWorklist[_session.ServerWorklist.IndexOf(known)] = o; }
            kept.Add(o);
        }
        if (orders.Count > 0)
            _session.Log(LogLevel.Success, $"{orders.Count} commande(s) reçue(s) ({string.Join(", ", orders.Select(o => o.SampleId).Distinct())}).");
        return kept;
    });

    public async Task<IReadOnlyList<WorklistEntry>> QueryAsync(string? sampleId, CancellationToken ct)
    {
        var c = _session.Connection;
        var reply = await _session.RequestAsync(_session.IsAstm ? LabAstmMessages.BuildQuery(c, sampleId) : LabHl7Messages.BuildQbp(c, sampleId), ct);
        if (reply == null) return [];
        return await AddOrdersAsync(_session.IsAstm ? LabAstmMessages.ParseOrders(reply) : LabHl7Messages.ParseOrders(Hl7Parser.Parse(reply)));
    }

    /// <summary>Un OUL^R22 (HL7) ou une transmission H P O R L (ASTM) par prélèvement.</summary>
    public async Task SendResultsAsync(IReadOnlyList<ReceivedResult> results, CancellationToken ct)
    {
        var c = _session.Connection;
        foreach (var sample in results.GroupBy(r => r.SampleId))
        {
            var list = sample.ToList();
            var row = await _session.OnUi(() => _session.ServerWorklist.FirstOrDefault(e => string.Equals(e.SampleId, sample.Key, StringComparison.OrdinalIgnoreCase)));
            bool sent;
            if (_session.IsAstm)
                sent = await c.SendAsync(LabAstmMessages.BuildResults(c, list, row), ct);
            else
                sent = await _session.RequestAsync(LabHl7Messages.BuildOul(c, list, row), ct) != null;
            if (!sent)
            {
                _session.Log(LogLevel.Warning, $"Résultats {sample.Key} non acquittés.");
                continue;
            }
            await _session.OnUi(() =>
            {
                foreach (var r in list)
                {
                    _session.Results.Add(r);
                    foreach (var e in _session.ServerWorklist.Where(e => string.Equals(e.SampleId, r.SampleId, StringComparison.OrdinalIgnoreCase)
                                                                 && string.Equals(e.TestCode, r.TestCode, StringComparison.OrdinalIgnoreCase)))
                        e.Status = "CM";
                }
                _session.RefreshWorklistGroups();
            });
        }
    }
}
