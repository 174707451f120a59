using MudBlazor;
using Zugzwang.Application.DTOs;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;

namespace Zugzwang.SharedUI.Components;

/// <summary>Prix gagné par un joueur : type de sa catégorie (PrizeCategory.Type) et rang du prix.</summary>
public record PrizeEntry(int Type, int Rank);

/// <summary>
/// Prix que le classement courant attribuerait, pour les icônes du classement et de la grille
/// (à l'écran et en PDF). Même règle que l'attribution des prix : catégories actives dans l'ordre,
/// chaque prix au mieux classé des joueurs éligibles, pas de cumul sauf s'il est permis,
/// pas de prix pour une catégorie qui n'a pas assez de joueurs éligibles.
/// </summary>
public static class PrizeIconHelper
{
    public static Dictionary<Guid, List<PrizeEntry>> ComputePrizeMapFromStandings(
        TournamentPrizeSetup setup, List<PlayerStanding> standings, DateOnly startDate,
        AgeCategorySystem ageCategorySystem, List<CustomAgeCategory> customAgeCategories, AgeCalculationMode ageCalculationMode)
    {
        var map = new Dictionary<Guid, List<PrizeEntry>>();
        var ranking = standings.OrderBy(s => s.Rank).ToList();
        foreach (var category in setup.Categories.Where(c => c.IsActive).OrderBy(c => c.SortOrder))
        {
            var eligible = ranking.Where(s => PrizeService.IsEligible(category, s, startDate, ageCategorySystem, customAgeCategories, ageCalculationMode)).ToList();
            if (eligible.Count < (category.MinPlayersRequired ?? setup.MinPlayersPerCategory)) continue;
            var winners = new HashSet<Guid>();
            foreach (var prize in category.Prizes.OrderBy(p => p.Rank))
            {
                var winner = eligible.FirstOrDefault(s => !winners.Contains(s.RegistrationId)
                                                          && (setup.AllowCumulation || !map.ContainsKey(s.RegistrationId)));
                if (winner is null) break;
                winners.Add(winner.RegistrationId);
                if (!map.TryGetValue(winner.RegistrationId, out var list)) map[winner.RegistrationId] = list = [];
                list.Add(new PrizeEntry(category.Type, prize.Rank));
            }
        }
        return map;
    }

    /// <summary>Rangs des prix du joueur pour la colonne du PDF (ex. « 1er 2e »).</summary>
    public static string GetPdfSymbols(Dictionary<Guid, List<PrizeEntry>> map, Guid registrationId) =>
        map.TryGetValue(registrationId, out var prizes)
            ? string.Join(" ", prizes.Select(p => p.Rank == 1 ? "1er" : $"{p.Rank}e"))
            : "";

    /// <summary>Coupe pour le classement général (type 0), médaille pour les autres catégories.</summary>
    public static string GetMudIcon(int type) => type == 0 ? Icons.Material.Filled.EmojiEvents : Icons.Material.Filled.MilitaryTech;

    /// <summary>Or, argent, bronze, puis gris.</summary>
    public static string GetColorByRank(int rank) => rank switch
    {
        1 => "#D4AF37",
        2 => "#A8A9AD",
        3 => "#CD7F32",
        _ => "#757575"
    };
}
