namespace Zugzwang.Domain.PairingEngine;

/// <summary>
/// Performance FIDE d'un tournoi : Rp = Ra + dp, où Ra est la moyenne (arrondie) des Elo des
/// adversaires classés et dp se lit dans la table FIDE 8.1(a) d'après p = score / parties,
/// arrondi au centième (de −800 à 0 % jusqu'à +800 à 100 %).
/// </summary>
public static class PerformanceCalculator
{
    // Table FIDE 8.1(a) : dp pour p = 0,50, 0,51… 1,00 ; symétrique (négatif) sous 0,50.
    private static readonly int[] Dp =
    [
        0, 7, 14, 21, 29, 36, 43, 50, 57, 65, 72, 80, 87, 95, 102, 110, 117, 125, 133, 141, 149, 158, 166, 175, 184,
        193, 202, 211, 220, 230, 240, 251, 262, 273, 284, 296, 309, 322, 336, 351, 366, 383, 401, 422, 444, 470,
        501, 538, 589, 677, 800,
    ];

    /// <summary>Performance ; null sans partie jouée ou sans adversaire classé.</summary>
    public static int? Calculate(decimal score, int gamesPlayed, IReadOnlyList<int> opponentElos)
    {
        if (gamesPlayed <= 0 || opponentElos.Count == 0) return null;
        var p = Math.Clamp(Math.Round(score / gamesPlayed, 2, MidpointRounding.AwayFromZero), 0m, 1m);
        var steps = (int)((p - 0.5m) * 100);
        var average = (int)Math.Round(opponentElos.Average(), MidpointRounding.AwayFromZero);
        return average + Math.Sign(steps) * Dp[Math.Abs(steps)];
    }
}
