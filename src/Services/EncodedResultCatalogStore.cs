using JalriRel.Models;

namespace JalriRel.Services;

/// <summary>Catalogue des résultats codés (OBX-5) avec leur indicateur d'anomalie, modifiable par l'utilisateur.</summary>
public sealed class EncodedResultCatalogStore() : JsonListStore<EncodedResultDefinition>("encoded-results.json", () => []);
