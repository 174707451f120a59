/*
 * Checks the domain's rating and age rules: Elo change and performance against the FIDE tables,
 * age category from birth date and tournament start, and a team's Elo category from its mean
 * rating. Each case sits on a boundary or on an empty input, and the expected values are traced
 * from the numbers passed.
 */
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Domain.PairingEngine;
using Zugzwang.Domain.Services;

namespace Zugzwang.Tests.Application;

public class RatingAndAgeRulesTests
{
    [Fact]
    public void Variation_Elo_selon_la_table_FIDE_le_facteur_K_et_la_regle_des_400_points()
    {
        // 2000 : gain contre 2000 (+10), nulle contre 2200 (We 0,24 : +5,2), perte contre 1500 (écart compté 400, We 0,92 : −18,4).
        var delta = EloCalculator.Calculate(2000, [(2000, 1m), (2200, 0.5m), (1500, 0m)]);
        // The three changes add up: 10 + 5.2 − 18.4 = −3.2.
        Assert.Equal(-3.2, delta!.Value, 6);
        Assert.Equal(5, EloCalculator.CalculateSingle(2450, 2450, 1m), 6);   // K = 10 à partir de 2400
        Assert.Equal(0, EloCalculator.CalculateSingle(2000, 0, 1m));          // adversaire non classé
        // An unrated player (0) or an empty game list gives null rather than zero.
        Assert.Null(EloCalculator.Calculate(0, [(2000, 1m)]));
        Assert.Null(EloCalculator.Calculate(2000, []));
    }

    [Fact]
    public void Performance_selon_la_table_FIDE_des_dp()
    {
        // The base Ra is the opponents' mean, 2000, and p is the score over the games played
        // (6/8), so the ratings list need not hold one entry per game.
        Assert.Equal(2193, PerformanceCalculator.Calculate(6m, 8, [1900, 2100]));           // p = 0,75 : dp 193
        // Ra is (1800 + 1901) / 2 = 1850.5, rounded up to 1851, and p = 0.50 adds nothing.
        Assert.Equal(1851, PerformanceCalculator.Calculate(4.5m, 9, [1800, 1901]));         // Ra arrondi, p = 0,50
        Assert.Equal(2125, PerformanceCalculator.Calculate(2m, 3, [2000]));                 // p = 0,67
        Assert.Equal(1875, PerformanceCalculator.Calculate(1m, 3, [2000]));                 // p = 0,33 : −125
        Assert.Equal(1200, PerformanceCalculator.Calculate(0m, 3, [2000]));
        Assert.Equal(2800, PerformanceCalculator.Calculate(3m, 3, [2000]));
        Assert.Null(PerformanceCalculator.Calculate(0m, 0, []));
        Assert.Null(PerformanceCalculator.Calculate(1m, 1, []));
    }

    [Fact]
    public void Categorie_d_age_aux_bornes_selon_le_mode_de_calcul()
    {
        var start = new DateOnly(2025, 3, 15);
        string? Ffe(DateOnly birth, AgeCalculationMode mode = AgeCalculationMode.ExactDate, bool yearOnly = false) =>
            AgeCategoryCalculator.GetCategory(birth, AgeCategorySystem.Ffe, start, [], mode, yearOnly);

        // Date exacte : 8 ans le jour du début du tournoi, ce n'est plus U8.
        Assert.Equal("U8", Ffe(new DateOnly(2017, 3, 16)));
        Assert.Equal("U10", Ffe(new DateOnly(2017, 3, 15)));
        // Année civile (âge au 1er janvier) : seule l'année de naissance compte, comme quand elle seule est connue.
        Assert.Equal("U8", Ffe(new DateOnly(2017, 1, 1), AgeCalculationMode.CalendarYear));
        // Born one day apart but in different years, the two players land in different categories.
        Assert.Equal("U10", Ffe(new DateOnly(2016, 12, 31), AgeCalculationMode.CalendarYear));
        Assert.Equal("U8", Ffe(new DateOnly(2017, 1, 1), yearOnly: true));
        // The day-exact boundary at 20: a player born 2005-03-16 is 19 on 2025-03-15, while one
        // born 2005-03-15 is 20 and leaves U20.
        Assert.Equal("U20", Ffe(new DateOnly(2005, 3, 16)));
        Assert.Equal("Sen", Ffe(new DateOnly(2005, 3, 15)));
        Assert.Equal("S50", Ffe(new DateOnly(1975, 3, 15)));
        Assert.Equal("S65", Ffe(new DateOnly(1960, 3, 15)));

        List<CustomAgeCategory> custom = [new("J", "Jeunes", 0, 17), new("V", "Vétérans", 60, 120)];
        string? Custom(int year) => AgeCategoryCalculator.GetCategory(
            new DateOnly(year, 1, 1), AgeCategorySystem.Custom, start, custom, AgeCalculationMode.ExactDate, false);
        // Ages 17 and 60 sit on the ends of their ranges and still match, so both bounds of a
        // custom category are inclusive.
        Assert.Equal("J", Custom(2008));   // 17 ans
        Assert.Null(Custom(2007));         // 18 ans : hors de toute catégorie
        Assert.Equal("V", Custom(1965));

        Assert.Null(AgeCategoryCalculator.GetCategory(null, AgeCategorySystem.Ffe, start, [], AgeCalculationMode.ExactDate, false));
        Assert.Null(AgeCategoryCalculator.GetCategory(new DateOnly(2017, 1, 1), AgeCategorySystem.None, start, [], AgeCalculationMode.ExactDate, false));
    }

    [Fact]
    public void Categorie_Elo_d_une_equipe_par_sa_moyenne()
    {
        List<EloCategoryRange> ranges = [new("Moins de 1600", 0, 1600), new("1600 et plus", 1600, null)];
        // (1500 + 1600 + 1651) / 3 = 1583.67, rounded to 1584.
        Assert.Equal(1584, TeamEloCategoryResolver.ComputeAverageElo([1500, 1600, 1651]));
        // A rating of 1600 falls in the range that starts at 1600, not in the one that ends at
        // 1600, so a range includes its lower bound and excludes its upper one.
        Assert.Equal("Moins de 1600", TeamEloCategoryResolver.Resolve(1599, ranges));
        Assert.Equal("1600 et plus", TeamEloCategoryResolver.Resolve(1600, ranges));
        Assert.Equal(0, TeamEloCategoryResolver.ComputeAverageElo([]));
        Assert.Equal("", TeamEloCategoryResolver.Resolve(1500, [new("Élite", 2000, null)]));
    }
}
