using System.Collections.Generic;
using System.Linq;

namespace JalriRel.Models;

/// <summary>
/// Groupe de résultats partageant le même numéro d'échantillon.
/// </summary>
public sealed class WorklistGroup
{
    /// <summary>SampleId commun à tous les tests du groupe.</summary>
    public string SampleId { get; }

    /// <summary>PatientId partagé (celui de la première entrée du groupe).</summary>
    public string PatientId { get; }

    /// <summary>Nom complet partagé.</summary>
    public string PatientFullName { get; }

    /// <summary>Type de spécimen partagé.</summary>
    public string SpecimenType { get; }

    /// <summary>Priorité : celle de la première entrée du groupe (R par défaut).</summary>
    public string Priority { get; }

    /// <summary>Entrées du groupe (lecture seule après construction).</summary>
    public IReadOnlyList<WorklistEntry> Entries { get; }

    /// <summary>True si tous les résultats du groupe ont été reçus.</summary>
    public bool AllResultsReceived { get; }

    /// <summary>
    /// The entries argument must not be null, since it is copied with ToList.
    /// </summary>
    public WorklistGroup(string sampleId, IList<WorklistEntry> entries, bool allResultsReceived = false)
    {
        SampleId           = sampleId;
        // Entries is a snapshot copy, so later changes to the caller's list never reach the group;
        // TestCount and TestsSummary read this copy.
        Entries            = entries.ToList().AsReadOnly();
        AllResultsReceived = allResultsReceived;

        // Shared fields come from the first entry only; if the list is empty, the IDs become
        // empty, specimen defaults to "BLD" and priority to "R", which maps to grey "Routine".
        var first = entries.FirstOrDefault();
        PatientId       = first?.PatientId       ?? string.Empty;
        PatientFullName = first?.PatientFullName ?? string.Empty;
        // A null field on the first entry also falls back to these defaults, not only an empty
        // list.
        SpecimenType    = first?.SpecimenType    ?? "BLD";
        Priority        = first?.Priority        ?? "R";
    }

    /// <summary>Nombre de tests dans ce groupe.</summary>
    public int TestCount => Entries.Count;

    /// <summary>
    /// Résumé des tests pour l'affichage dans le worklist (liste des testCode séparés par ·).
    /// </summary>
    public string TestsSummary => string.Join(" · ", Entries.Select(e => e.TestCode));

    /// <summary>Couleur de priorité pour l'UI (même logique qu'<see cref="WorklistEntry.PriorityColor"/>).</summary>
    public string PriorityColor => Priority switch
    {
        "U" or "S" => "#DC2626",   // rouge
        "A"         => "#D97706",   // orange
        "T"         => "#7C3AED",   // violet = critique
        _           => "#6B7280",   // gris = routine
    };

    /// <summary>
    /// Any code outside U, S, A and T, including lowercase, shows as "Routine"; keep these cases
    /// aligned with PriorityColor.
    /// </summary>
    public string PriorityLabel => Priority switch
    {
        "U" => "URGENT",
        "S" => "STAT",
        "A" => "ASAP",
        "T" => "CRITIQUE",
        _   => "Routine",
    };
}
