namespace JalriRel.Models;

/// <summary>
/// Paramètres d'une session : rôle, lien TCP, protocole, identités HL7 et options ASTM.
/// </summary>
public sealed class ConnectionConfig
{
    public ConnectionMode Mode { get; set; } = ConnectionMode.LIS;
    public TcpConnectionMode TcpMode { get; set; } = TcpConnectionMode.TcpAcceptHost;
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 5404;
    public LabProtocol LabProtocol { get; set; } = LabProtocol.Hl7V251;
    public WorklistDeliveryMode WorklistDeliveryMode { get; set; } = WorklistDeliveryMode.QueryResponse;
    /// <summary>Délai d'attente d'une réponse du pair, en millisecondes.</summary>
    public int TimeoutMs { get; set; } = 10000;
    /// <summary>Tentatives de connexion sortante avant échec.</summary>
    public int ConnectRetryCount { get; set; } = 3;
    public int ConnectRetryDelayMs { get; set; } = 1000;

    // Identités HL7 (MSH-3..6).
    public string? SendingApplication { get; set; }
    public string? SendingFacility { get; set; }
    public string? ReceivingApplication { get; set; }
    public string? ReceivingFacility { get; set; }
    public string CharacterSet { get; set; } = "UNICODE UTF-8";
    /// <summary>RCP-1 (priorité de la requête) et RCP-3 (modalité de réponse).</summary>
    public string RcpPriority { get; set; } = "I";
    public string RcpResponseModality { get; set; } = "R";
    /// <summary>MSH-21 des OML^O33.</summary>
    public string OmlMessageProfileIdentifier { get; set; } = "LAB-28^IHE";

    // Options ASTM.
    public string? AstmSenderId { get; set; }
    public string? AstmWorklistQueryTestCode { get; set; }
    public string? AstmWorklistQueryTestName { get; set; }
    public string? AstmHeaderVersion { get; set; } = "LIS2-A2";
    public bool AstmIncludeRackPositionInSpecimenId { get; set; }
    public bool AstmUseQueryRecord { get; set; } = true;
    public AstmVendorProfile AstmVendorProfile { get; set; } = AstmVendorProfile.Generic;
    public AstmTestIdFormat AstmTestIdFormat { get; set; } = AstmTestIdFormat.UniversalTestIdComponent4;

    /// <summary>Identifiants NTE lus dans les résultats de contrôle qualité.</summary>
    public string RecvLotNteIdentifier { get; set; } = "LOT";
    public string RecvValidationLimitNteIdentifier { get; set; } = "LIMIT";

    public QcResultParseNteOptions QcNteOptions => new(RecvLotNteIdentifier, RecvValidationLimitNteIdentifier);

    public ConnectionConfig Clone() => (ConnectionConfig)MemberwiseClone();
}
