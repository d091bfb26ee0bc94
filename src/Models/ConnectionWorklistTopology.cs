using JalriRel.Hl7;
using JalriRel.Automates;
using JalriRel.Lis;

namespace JalriRel.Models;

/// <summary>
/// Détermine le sens du fil HL7 (ORM Automate→LIS vs OML/OUL remontée LIS→Automate) et les intentions BP.53.
/// </summary>
public static class ConnectionWorklistTopology
{
    /// <summary>LIS initie la remontée de la worklist (BP.53 § OML non sollicité).</summary>
    public static bool LisPushesOrders(ConnectionConfig cfg) =>
        cfg.Mode == ConnectionMode.LIS
        && cfg.WorklistDeliveryMode == WorklistDeliveryMode.UnsolicitedOmlUpload;

    /// <summary>Remontée LIS→Automate via TCP dans le sens ressources LIS (accept), en ASTM.</summary>
    public static bool LisUploadUsesAstmInboundLink(ConnectionConfig cfg) =>
        LisPushesOrders(cfg)
        && cfg.TcpMode == TcpConnectionMode.TcpAcceptHost
        && cfg.LabProtocol == LabProtocol.AstmE1381Lis01A2;

    /// <summary>Automate lance QBP; lien TCP dans le sens ressources Automate (connect).</summary>
    public static bool AutomateRequestsWorklist(ConnectionConfig cfg) =>
        cfg.Mode == ConnectionMode.Automate
        && cfg.WorklistDeliveryMode == WorklistDeliveryMode.QueryResponse;

    /// <summary>Automate attend la worklist ; TCP dans le sens ressources Automate (connect) — LIS renvoie ses ORM/OML.</summary>
    public static bool AutomatePassiveWorklistDownload(ConnectionConfig cfg) =>
        cfg.Mode == ConnectionMode.Automate
        && cfg.WorklistDeliveryMode == WorklistDeliveryMode.UnsolicitedOmlDownload;

    /// <summary>LIS répond à un QBP de l'automate (QBP→RSP/OML).</summary>
    public static bool LisRespondsToWorklistRequest(ConnectionConfig cfg) =>
        cfg.Mode == ConnectionMode.LIS
        && cfg.WorklistDeliveryMode == WorklistDeliveryMode.QueryResponse;

    /// <summary>LIS n'interroge jamais l'automate, il envoie les worklists de plage sans sollicitation.</summary>
    public static bool LisPassiveWorklistDownload(ConnectionConfig cfg) =>
        cfg.Mode == ConnectionMode.LIS
        && cfg.WorklistDeliveryMode == WorklistDeliveryMode.UnsolicitedOmlDownload;
}
