using Zugzwang.Domain.Enums;

namespace Zugzwang.Domain.PairingEngine;

/// <summary>Donnees d'entree d'un appariement : les joueurs actifs de la ronde.</summary>
public class PairingContext
{
    public List<PlayerPairingCard> Players { get; set; } = new();

    /// <summary>Couleur du premier echiquier a la premiere ronde (puis alternance).</summary>
    public PieceColor FirstRoundTopColor { get; set; } = PieceColor.White;
}
