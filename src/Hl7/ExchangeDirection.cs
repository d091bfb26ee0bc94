namespace JalriRel.Hl7;

/// <summary>Sens d'un message échangé sur le lien.</summary>
public enum ExchangeDirection { Sent, Received }
