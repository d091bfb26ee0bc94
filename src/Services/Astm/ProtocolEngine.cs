using JalriRel.Hl7;
using JalriRel.Models;

namespace JalriRel.Services.Astm;

/// <summary>Identité déclarée de l'émetteur ASTM, lue dans la configuration courante.</summary>
public sealed class ProtocolEngine(Func<ConnectionConfig?> config)
{
    public string AppName => Hl7Engine.Pick(config()?.SendingApplication, "JALRIREL");
    public string AppFacility => Hl7Engine.Pick(config()?.SendingFacility, "LAB");
}
