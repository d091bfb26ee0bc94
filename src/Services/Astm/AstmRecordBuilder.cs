using System.Globalization;

namespace JalriRel.Services.Astm;

/// <summary>Enregistrements LIS2-A2 (H, P, O, Q, L) et description d'un message ASTM.</summary>
public static class AstmRecordBuilder
{
    /// <summary>Requête worklist pour un échantillon : H, Q (ou P + O demandant l'échantillon), L.</summary>
    public static string BuildWorklistQueryBySampleTemplate(string senderId, string sampleIdPlaceholder, string headerVersion,
        string? testCode, string? testName, bool includeRackPosition, bool useQueryRecord)
    {
        var header = $"H|\\^&|||{senderId}|||||||P|{headerVersion}|{DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}";
        var specimen = sampleIdPlaceholder + (includeRackPosition ? "^<Rack>^<Position>" : "");
        var test = testCode is null ? "^^^ALL" : $"^^^{testCode}" + (testName is null ? "" : $"^{testName}");
        string[] records = useQueryRecord
            ? [header, $"Q|1|^{specimen}||{test}||||||||O", "L|1|N"]
            : [header, "P|1", $"O|1|{specimen}||{test}|R", "L|1|N"];
        return string.Join((char)AstmConstants.CR, records);
    }

    /// <summary>Type d'échange et résumé (« H P O R L — SID 10001 ») d'un message ASTM.</summary>
    public static (string Type, string Summary) Describe(string message)
    {
        var records = message.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var kinds = records.Select(r => r[..1]).ToList();
        var type = kinds.Contains("Q") ? "ASTM Query" : kinds.Contains("R") ? "ASTM R" : kinds.Contains("O") ? "ASTM O" : "ASTM";
        var sid = records.Where(r => r[0] is 'O' or 'Q')
            .Select(r => r.Split('|').Skip(2).Take(2).SelectMany(f => f.Split('^')).FirstOrDefault(c => c.Length > 0))
            .FirstOrDefault(s => s is not null);
        return (type, string.Join(" ", kinds) + (sid is null ? "" : $" — SID {sid}"));
    }
}
