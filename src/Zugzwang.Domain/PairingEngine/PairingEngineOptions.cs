using Zugzwang.Domain.Enums;
using Zugzwang.Domain.PairingEngine.Dutch;

namespace Zugzwang.Domain.PairingEngine;

/// <summary>
/// Moteur d'appariement choisi (parametre « moteur FIDE », fixe au demarrage par MainWindow
/// et modifie dans Parametres) : FIDE → systeme hollandais, Stable → moteur suisse simple.
/// </summary>
public static class PairingEngineOptions
{
    /// <summary>Le moteur FIDE est celui par defaut.</summary>
    public static PairingEngineMode Mode { get; set; } = PairingEngineMode.FideBeta;

    public static IPairingEngine CreateEngine()
        => Mode == PairingEngineMode.FideBeta ? new DutchPairingEngine() : new SwissPairingEngine();
}
