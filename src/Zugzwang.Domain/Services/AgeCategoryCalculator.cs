using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Domain.Services;

/// <summary>
/// Catégorie d'âge d'un joueur pour un tournoi.
/// L'âge retenu dépend du mode de calcul : âge exact à la date de début du tournoi (style FFE),
/// ou âge au 1er janvier de l'année du tournoi (style FIDE, qui ne dépend que de l'année de naissance ;
/// c'est aussi ce qui sert quand seule l'année de naissance est connue).
/// </summary>
public static class AgeCategoryCalculator
{
    // Catégories FFE « moins de N ans » : U8 … U20, puis Sen, S50 (50 ans et plus), S65 (65 ans et plus).
    private static readonly int[] YouthLimits = [8, 10, 12, 14, 16, 18, 20];

    /// <summary>Code de la catégorie ; null sans date de naissance, sans système de catégories ou hors de toute catégorie.</summary>
    public static string? GetCategory(
        DateOnly? birthDate,
        AgeCategorySystem system,
        DateOnly startDate,
        IReadOnlyList<CustomAgeCategory> customCategories,
        AgeCalculationMode mode,
        bool birthDateIsYearOnly)
    {
        if (birthDate is not { } birth || system == AgeCategorySystem.None) return null;

        var age = mode == AgeCalculationMode.ExactDate && !birthDateIsYearOnly
            ? startDate.Year - birth.Year - (startDate < birth.AddYears(startDate.Year - birth.Year) ? 1 : 0)
            : startDate.Year - 1 - birth.Year;

        if (system == AgeCategorySystem.Custom)
            return customCategories.FirstOrDefault(c => age >= c.AgeMin && age <= c.AgeMax)?.Code;

        foreach (var limit in YouthLimits)
            if (age < limit) return $"U{limit}";
        return age >= 65 ? "S65" : age >= 50 ? "S50" : "Sen";
    }
}
