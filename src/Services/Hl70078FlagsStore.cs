using JalriRel.Models;

namespace JalriRel.Services;

/// <summary>Table HL7 0078 des indicateurs d'anomalie (OBX-8), modifiable par l'utilisateur.</summary>
public sealed class Hl70078FlagsStore() : JsonListStore<Hl7AbnormalFlagDefinition>("hl7-0078-flags.json", () =>
[
    new() { Value = "H", Description = "Au-dessus de la valeur normale haute" },
    new() { Value = "L", Description = "En dessous de la valeur normale basse" },
    new() { Value = "A", Description = "Anormal" },
    new() { Value = "N", Description = "Normal" }
]);
