namespace JalriRel.Services.Astm;

/// <summary>Caractères de contrôle ASTM E1381.</summary>
public static class AstmConstants
{
    public const byte STX = 0x02, ETX = 0x03, EOT = 0x04, ENQ = 0x05, ACK = 0x06, LF = 0x0A, CR = 0x0D, NAK = 0x15, ETB = 0x17;
}
