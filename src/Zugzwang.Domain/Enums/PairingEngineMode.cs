namespace Zugzwang.Domain.Enums;

/// <summary>Moteur d'appariement : historique stable ou nouveau moteur FIDE (bêta).</summary>
public enum PairingEngineMode
{
    Stable = 0,
    FideBeta = 1,
}
