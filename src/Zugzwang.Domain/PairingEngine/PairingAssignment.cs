namespace Zugzwang.Domain.PairingEngine;

/// <summary>Une table : numeros d'appariement des Blancs et des Noirs.</summary>
public class PairingAssignment
{
    public int Board { get; set; }
    public int WhitePairingNumber { get; set; }
    public int BlackPairingNumber { get; set; }
}
