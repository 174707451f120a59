using Zugzwang.Domain.Entities;

namespace Zugzwang.Infrastructure.Helpers;

/// <summary>
/// Ligne de la liste alphabétique des appariements : un joueur, sa table et son adversaire
/// (ou son exemption). <see cref="Game"/> est nul pour le joueur exempt.
/// </summary>
public record AlphaPairingRow(
    Guid RegistrationId,
    string PlayerName,
    int PlayerStandingRank,
    Game? Game,
    int Board,
    string OpponentName,
    int OpponentStandingRank)
{
    public bool IsBye => Game is null;

    /// <summary>Numéro de table affiché (vide pour l'exempt).</summary>
    public string TableNum => IsBye ? "" : Board.ToString();
}
