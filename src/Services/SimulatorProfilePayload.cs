/*
 * Defines the flat, settable shape of the exported settings file. It holds connection, protocol,
 * scenario and catalogue choices as text or flags, plus the test lines with their raw probability
 * text. Strings and lists start empty rather than null.
 */
namespace JalriRel.Services;

/// <summary>Fichier des paramètres exporté / importé depuis la page Paramètres.</summary>
public sealed class SimulatorProfilePayload
{
    public string Protocol { get; set; } = string.Empty;
    public string Transport { get; set; } = string.Empty;
    public string ComPort { get; set; } = string.Empty;
    /// <summary>
    /// Serial settings such as baud rate, data bits, stop bits and parity are held as text, while
    /// TcpPort is a number.
    /// </summary>
    public string BaudRate { get; set; } = string.Empty;
    public string DataBits { get; set; } = string.Empty;
    public string StopBits { get; set; } = string.Empty;
    public string Parity { get; set; } = string.Empty;
    public int TcpPort { get; set; }
    public string InboundCommand { get; set; } = string.Empty;
    public bool StreamInitialRequestState { get; set; }
    public bool StartSimulationTest { get; set; }
    public string Analyzer { get; set; } = string.Empty;
    public string SimulationSource { get; set; } = string.Empty;
    public string SampleScenario { get; set; } = string.Empty;
    public string PresenceIndicatorScenario { get; set; } = string.Empty;
    public string DilutionScenario { get; set; } = string.Empty;
    public string InstrumentErrorScenario { get; set; } = string.Empty;
    public string ServiceLabel { get; set; } = string.Empty;
    public List<string> ScenarioClinical { get; set; } = new();
    public List<string> ScenarioPrescribers { get; set; } = new();
    public List<string> ScenarioServices { get; set; } = new();
    /// <summary>
    /// Unlike ScenarioBanksDialogResult, the payload has no last-name list.
    /// </summary>
    public List<string> ScenarioBirthDates { get; set; } = new();
    public string ConfirmResponse { get; set; } = string.Empty;
    public string SampleResponse { get; set; } = string.Empty;
    public string BarcodeSidResponse { get; set; } = string.Empty;
    public string CatalogVersion { get; set; } = string.Empty;
    public string StatCatalogVersion { get; set; } = string.Empty;
    public string ManualSampleBarcode { get; set; } = string.Empty;
    public bool SimulateDisturbance { get; set; }
    public bool MultiParamLow { get; set; }
    public bool MultiParamNormal { get; set; }
    public bool MultiParamHigh { get; set; }
    public bool MultiParamError { get; set; }
    public List<TestLinePayload> Tests { get; set; } = new();
}

public sealed class TestLinePayload
{
    public string LisCode { get; set; } = string.Empty;
    /// <summary>
    /// Kept unparsed. The multi-sample question parses the matching test-line text, accepting a
    /// comma or a dot, and keeps only values from 0 to 100.
    /// </summary>
    public string? ProbabilityRaw { get; set; }
    public bool IsOptional { get; set; }
}
