namespace JalriRel.Models;

/// <summary>Retry / backoff notification while establishing the simulator→LIS outbound TCP link.</summary>
public readonly record struct DualOutboundConnectProgress(
    DualOutboundConnectRetryPhase Phase,
    int Attempt,
    int MaxAttempts,
    string TargetHost,
    int TargetPort,
    int DelayMsBeforeNext);
