namespace Zugzwang.Domain.PairingEngine;

/// <summary>Choix de l'exempt (bye) quand le nombre de joueurs est impair.</summary>
public static class ByeAllocator
{
    /// <summary>
    /// Joueurs classes du premier au dernier : l'exempt est le moins bien classe qui n'a
    /// pas encore ete exempt ; si tous l'ont deja ete, le dernier du classement.
    /// </summary>
    public static PlayerPairingCard? SelectByePlayer(List<PlayerPairingCard> rankedPlayers)
        => rankedPlayers.LastOrDefault(p => !p.HasHadBye) ?? rankedPlayers.LastOrDefault();
}
