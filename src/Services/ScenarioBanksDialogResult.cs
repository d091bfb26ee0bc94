namespace JalriRel.Services;

/// <summary>Banques modifiées dans le dialogue des banques de données scénarios.</summary>
public sealed record ScenarioBanksDialogResult(List<string> Clinical, List<string> Prescribers, List<string> Services, List<string> BirthDates, List<string> LastNames);
