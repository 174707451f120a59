using Zugzwang.Domain.Entities;

namespace Zugzwang.Domain.Services;

/// <summary>
/// Catégorie Elo d'une équipe : moyenne des Elo de ses échiquiers, puis première tranche
/// du tournoi qui la contient.
/// </summary>
public static class TeamEloCategoryResolver
{
    /// <summary>Moyenne arrondie des Elo donnés ; 0 s'il n'y en a aucun.</summary>
    public static int ComputeAverageElo(IEnumerable<int> elos)
    {
        var list = elos.ToList();
        return list.Count == 0 ? 0 : (int)Math.Round(list.Average(), MidpointRounding.AwayFromZero);
    }

    /// <summary>Nom de la tranche qui contient la moyenne ; vide si aucune (« hors catégorie »).</summary>
    public static string Resolve(int averageElo, IReadOnlyList<EloCategoryRange> categories)
        => categories.FirstOrDefault(c => c.Contains(averageElo))?.Name ?? string.Empty;
}
