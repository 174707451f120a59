namespace Zugzwang.Domain.PairingEngine;

/// <summary>
/// Variation Elo selon le règlement FIDE : ΔR = K × Σ (W − We), où We (score attendu) se lit
/// dans la table FIDE 8.1(b) d'après l'écart de classement ; un écart de plus de 400 points
/// compte pour 400. K = 20 sous 2400, 10 à partir de 2400 (les cas K = 40 — moins de 30 parties,
/// moins de 18 ans — ne se voient pas d'après le seul classement).
/// </summary>
public static class EloCalculator
{
    // Table FIDE 8.1(b) : écart maximal donnant We = 0,50, 0,51, 0,52… au mieux classé (jusqu'à 400).
    private static readonly int[] DifferenceUpperBounds =
    [
        3, 10, 17, 25, 32, 39, 46, 53, 61, 68, 76, 83, 91, 98, 106, 113, 121, 129, 137, 145, 153, 162,
        170, 179, 188, 197, 206, 215, 225, 235, 245, 256, 267, 278, 290, 302, 315, 328, 344, 357, 374, 391, 411,
    ];

    /// <summary>Variation sur le tournoi ; null si le joueur n'a pas d'Elo ou aucune partie contre un adversaire classé.</summary>
    public static double? Calculate(int playerElo, IReadOnlyList<(int OpponentElo, decimal Score)> games)
    {
        if (playerElo <= 0 || games.Count == 0) return null;
        return games.Sum(g => CalculateSingle(playerElo, g.OpponentElo, g.Score));
    }

    /// <summary>Variation sur une partie ; 0 quand l'un des deux joueurs n'a pas d'Elo.</summary>
    public static double CalculateSingle(int playerElo, int opponentElo, decimal score)
    {
        if (playerElo <= 0 || opponentElo <= 0) return 0;
        var k = playerElo >= 2400 ? 10 : 20;
        return k * ((double)score - ExpectedScore(playerElo, opponentElo));
    }

    private static double ExpectedScore(int playerElo, int opponentElo)
    {
        var difference = Math.Min(Math.Abs(playerElo - opponentElo), 400);
        var higher = (50 + Array.FindIndex(DifferenceUpperBounds, b => difference <= b)) / 100.0;
        return playerElo >= opponentElo ? higher : 1 - higher;
    }
}
