namespace Zugzwang.Domain.PairingEngine;

/// <summary>Resultat partiel : les tables formees et les joueurs restes sans adversaire.</summary>
public class PairingAttemptResult
{
    public List<PairingAssignment> Assignments { get; set; } = new();
    public List<PlayerPairingCard> Remaining { get; set; } = new();
}
