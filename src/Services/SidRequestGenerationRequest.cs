using JalriRel.Models;

namespace JalriRel.Services;

/// <summary>Configuration de la simulation LIS réaliste : rythme, durée, SID, et codes des tests actifs à demander.</summary>
public sealed record SidRequestGenerationRequest(RealisticLisSimulationOptions Options, IReadOnlyList<string> TestCodes);
