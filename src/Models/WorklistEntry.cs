using CommunityToolkit.Mvvm.ComponentModel;

namespace JalriRel.Models;

/// <summary>Une ligne de worklist : un test demandé pour un prélèvement.</summary>
public partial class WorklistEntry : ObservableObject
{
    [ObservableProperty] private string _orderId = string.Empty;
    [ObservableProperty] private string _sampleId = string.Empty;
    [ObservableProperty] private string _patientId = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PatientFullName))] private string _patientLastName = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PatientFullName))] private string _patientFirstName = string.Empty;
    [ObservableProperty] private string _patientMaidenName = string.Empty;
    /// <summary>Date de naissance au format yyyyMMdd.</summary>
    [ObservableProperty] private string _patientDob = string.Empty;
    [ObservableProperty] private string _patientSex = string.Empty;
    [ObservableProperty] private string _specimenType = "BLD";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PriorityColor))] private string _priority = "R";
    [ObservableProperty] private string _testCode = string.Empty;
    [ObservableProperty] private string _testName = string.Empty;
    [ObservableProperty] private string _prescripteur = string.Empty;
    [ObservableProperty] private string _clinicalInfo = string.Empty;
    [ObservableProperty] private string _service = string.Empty;
    /// <summary>NW (nouvelle), SC (envoyée), CM (résultat reçu).</summary>
    [ObservableProperty] private string _status = "NW";

    public string PatientFullName => $"{PatientLastName} {PatientFirstName}".Trim();

    public string PriorityColor => Priority switch
    {
        "U" or "S" => "#DC2626",
        "A" => "#D97706",
        "T" => "#7C3AED",
        _ => "#6B7280"
    };

    public WorklistEntry CopyForNewTest(string orderId) => new()
    {
        OrderId = orderId, SampleId = SampleId, PatientId = PatientId, PatientLastName = PatientLastName,
        PatientFirstName = PatientFirstName, PatientMaidenName = PatientMaidenName, PatientDob = PatientDob,
        PatientSex = PatientSex, SpecimenType = SpecimenType, Priority = Priority, Prescripteur = Prescripteur,
        ClinicalInfo = ClinicalInfo, Service = Service
    };
}
