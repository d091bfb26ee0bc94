namespace JalriRel.Models;

/// <summary>Rôle joué par le simulateur sur le lien.</summary>
public enum ConnectionMode { LIS, Automate }

/// <summary>Sens d'ouverture du lien TCP : connexion sortante ou attente d'un pair.</summary>
public enum TcpConnectionMode { TcpConnect, TcpAcceptHost }

/// <summary>Protocole de laboratoire porté par le lien.</summary>
public enum LabProtocol { Hl7V251, AstmE1381Lis01A2 }

/// <summary>Mode de distribution de la worklist entre LIS et automate.</summary>
public enum WorklistDeliveryMode { QueryResponse, UnsolicitedOmlUpload, UnsolicitedOmlDownload }

public enum LogLevel { Info, Success, Warning, Error, Sent, Received }

/// <summary>Étapes d'une connexion TCP sortante avec reprises.</summary>
public enum DualOutboundConnectRetryPhase { Attempting, WaitingBeforeRetry, Connected, Failed }

public enum AstmVendorProfile { Generic }

public enum AstmTestIdFormat { UniversalTestIdComponent4, PlainCode }
