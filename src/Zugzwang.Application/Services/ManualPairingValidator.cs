using Zugzwang.Domain.PairingEngine;

namespace Zugzwang.Application.Services;

/// <summary>Une table saisie a la main : deux adversaires (identifiants d'inscription).</summary>
public readonly record struct ManualPairInput(Guid WhiteRegistrationId, Guid BlackRegistrationId);

/// <summary>Resultat de la validation d'un appariement manuel.</summary>
public sealed class ManualPairingValidation
{
    /// <summary>Erreurs bloquantes : l'appariement ne peut pas etre valide.</summary>
    public List<string> Errors { get; } = [];

    /// <summary>Avertissements : signales a l'avance, mais non bloquants.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>Joueurs actifs que l'appariement ne fait jouer nulle part.</summary>
    public List<string> UnpairedNames { get; } = [];

    public bool IsValid => Errors.Count == 0;
}

/// <summary>
/// Controle un appariement saisi a la main (tableau Appariements) : pas de table
/// impossible, pas de joueur apparie deux fois, avertissements de revanche et de
/// couleur, joueurs oublies. Les erreurs bloquent la validation ; les
/// avertissements laissent l'arbitre decider (verrou volontairement assoupli,
/// cahier des charges 6.2).
/// </summary>
public static class ManualPairingValidator
{
    public static ManualPairingValidation Validate(
        IReadOnlyList<PlayerPairingCard> activeCards,
        IReadOnlyList<ManualPairInput> pairs,
        Guid? byeRegistrationId)
    {
        var result = new ManualPairingValidation();
        // ToDictionary throws if two active cards share a RegistrationId. Active cards must
        // therefore be unique.
        var byId = activeCards.ToDictionary(c => c.RegistrationId);
        var used = new HashSet<Guid>();

        foreach (var pair in pairs)
        {
            if (pair.WhiteRegistrationId == pair.BlackRegistrationId)
            {
                result.Errors.Add("Une table ne peut pas opposer un joueur a lui-meme.");
                // A self-pair skips the id checks entirely, so this table's player is not marked
                // as used.
                continue;
            }

            foreach (var id in new[] { pair.WhiteRegistrationId, pair.BlackRegistrationId })
            {
                if (!byId.ContainsKey(id))
                {
                    result.Errors.Add("Un joueur de l'appariement est inconnu ou non actif.");
                    // Unknown ids are never added to used. A table with two unknown sides reports
                    // this error twice.
                    continue;
                }

                // Add returns false from the second sighting on, so a player on three tables
                // yields two errors.
                if (!used.Add(id))
                {
                    result.Errors.Add(Name(id, byId) + " apparait dans plusieurs tables.");
                }
            }
        }

        if (byeRegistrationId is { } bye)
        {
            if (!byId.ContainsKey(bye))
            {
                result.Errors.Add("L'exempt designe est inconnu ou non actif.");
            }
            else if (!used.Add(bye))
            {
                result.Errors.Add(Name(bye, byId) + " ne peut pas etre a la fois exempt et apparie.");
            }
        }

        // This early return guarantees every id is in byId, so the indexers below cannot throw.
        // Warnings and UnpairedNames stay empty when there are errors.
        if (!result.IsValid)
        {
            return result;
        }

        foreach (var pair in pairs)
        {
            var white = byId[pair.WhiteRegistrationId];
            var black = byId[pair.BlackRegistrationId];

            if (white.HasPlayedAgainst(black.PairingNumber))
            {
                result.Warnings.Add($"Revanche : {white.PlayerName} a deja joue contre {black.PlayerName}.");
            }

            // A colour warning needs both players to expect the same colour. A null DueColor on
            // white never warns.
            if (white.DueColor is { } dueColor && dueColor == black.DueColor)
            {
                var label = dueColor == Zugzwang.Domain.Enums.PieceColor.White ? "blancs" : "noirs";
                result.Warnings.Add($"Couleur : {white.PlayerName} et {black.PlayerName} attendent tous deux les {label}.");
            }
        }

        // The bye counts as used, so an exempt player is not listed as forgotten.
        foreach (var card in activeCards)
        {
            if (!used.Contains(card.RegistrationId))
            {
                result.UnpairedNames.Add(card.PlayerName);
            }
        }

        return result;
    }

    private static string Name(Guid id, IReadOnlyDictionary<Guid, PlayerPairingCard> byId)
        => byId.TryGetValue(id, out var card) ? card.PlayerName : "?";
}
