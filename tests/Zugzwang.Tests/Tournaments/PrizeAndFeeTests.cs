/*
 * Tests prize calculation and registration fees. Prize categories are built with a local helper
 * and saved through the prize service. Awards are then computed from standings built in the test,
 * so the expected winner of each prize can be traced by hand. Later steps check that manual awards
 * survive recalculation and that a finalized setup keeps its stored awards. The fee tests first
 * check rule order with the pure fee calculation, then check the stored fees and the prize-pool
 * summary derived from a tournament's registrations.
 */
using Microsoft.EntityFrameworkCore;
using Zugzwang.Application.DTOs;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Persistence;
using Zugzwang.Infrastructure.Services;

namespace Zugzwang.Tests.Tournaments;

public class PrizeAndFeeTests
{
    /// <summary>
    /// Turns the amounts into prizes ranked from 1 in the order given, so the first amount is the
    /// first prize.
    /// </summary>
    private static PrizeCategory Category(Guid setupId, string name, int order, params decimal[] amounts) => new()
    {
        TournamentPrizeSetupId = setupId, Name = name, SortOrder = order,
        Prizes = amounts.Select((a, i) => new Prize { Rank = i + 1, Amount = a }).ToList(),
    };

    [Fact]
    public async Task Awards_follow_the_standings_category_filters_and_the_no_cumulation_rule()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(6);
        var prizes = new PrizeService(db.Factory);
        var setup = await prizes.GetOrCreateSetupAsync(tournament.Id);
        // With a minimum of two players per category, a category matched by a single player is
        // given no award.
        setup.MinPlayersPerCategory = 2;
        await prizes.SaveSetupAsync(setup);

        var general = await prizes.AddCategoryAsync(Category(setup.Id, "Général", 0, 100m, 50m));
        var women = Category(setup.Id, "Féminin", 1, 30m);
        women.GenderFilter = Gender.Female;
        var youth = Category(setup.Id, "U12", 2, 20m);
        youth.AgeCategory = "U12";
        var rating = Category(setup.Id, "Moins de 1800", 3, 25m);
        rating.EloMax = 1799;
        foreach (var c in new[] { women, youth, rating }) await prizes.AddCategoryAsync(c);

        var r = tournament.Registrations.Select(x => x.Id).ToList();
        (Gender, int, DateOnly?)[] people =
            [(Gender.Female, 2100, null), (Gender.Male, 2000, null), (Gender.Female, 1900, null),
             (Gender.Male, 1750, new DateOnly(2015, 1, 1)), (Gender.Female, 1700, null), (Gender.Male, 1650, null)];
        // Each standing takes its registration id by index, so the array order is the ranking,
        // best first. The tuples supply gender, rating and birth date; only the fourth player has
        // a birth date.
        var standings = people.Select((p, i) => new PlayerStanding(r[i], Guid.NewGuid(), i + 1, 6 - i, p.Item2, p.Item3, p.Item1, FideTitle.None, null)).ToList();
        Task<List<PrizeAward>> Calculate() => prizes.CalculateAwardsAsync(tournament.Id, standings, tournament.StartDate, AgeCategorySystem.Ffe);

        // Traced: the two general prizes go to the first two players. The women are the 1st, 3rd
        // and 5th, and the 1st already holds a prize, so the women's prize goes to the 3rd.
        // Players under 1800 are the 4th, 5th and 6th, and the 4th wins.
        var awards = (await Calculate()).ToDictionary(a => a.PrizeId, a => a.RegistrationId);
        Assert.Equal(r[0], awards[general.Prizes[0].Id]);
        Assert.Equal(r[1], awards[general.Prizes[1].Id]);
        Assert.Equal(r[2], awards[women.Prizes[0].Id]);   // la 1re féminine a déjà le 1er prix
        Assert.False(awards.ContainsKey(youth.Prizes[0].Id)); // un seul U12 : catégorie non dotée
        Assert.Equal(r[3], awards[rating.Prizes[0].Id]);

        // Une attribution manuelle survit au recalcul et compte comme prix reçu.
        var manual = await prizes.SetManualAwardAsync(women.Prizes[0].Id, r[4]);
        // The manual award to the 5th player replaces the 3rd as the women's winner. The total
        // stays at four: two general prizes, the women's prize and the under-1800 prize.
        awards = (await Calculate()).ToDictionary(a => a.PrizeId, a => a.RegistrationId);
        Assert.Equal(r[4], awards[women.Prizes[0].Id]);
        Assert.Equal(4, awards.Count);

        // Only automatic awards are removed, so the manual one is the single row left in the
        // table.
        await prizes.ClearAutoAwardsAsync(tournament.Id);
        await using (var context = await db.Factory.CreateDbContextAsync())
            Assert.Equal([manual.Id], await context.PrizeAwards.Select(a => a.Id).ToListAsync());
        await prizes.RemoveManualAwardAsync(manual.Id);

        // Dropping the second prize and renaming the category are saved through an update, and
        // deleting the U12 category leaves the other categories in their sort order. The minimum
        // set at the start is still stored afterwards.
        general.Prizes.RemoveAt(1);
        general.Name = "Classement général";
        await prizes.UpdateCategoryAsync(general);
        await prizes.DeleteCategoryAsync(youth.Id);
        var saved = (await prizes.GetSetupAsync(tournament.Id))!;
        Assert.Equal(["Classement général", "Féminin", "Moins de 1800"], saved.Categories.Select(c => c.Name));
        Assert.Single(saved.Categories[0].Prizes);
        Assert.Equal(2, saved.MinPlayersPerCategory);
    }

    [Fact]
    public async Task A_finalized_setup_keeps_its_stored_awards()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(3);
        var prizes = new PrizeService(db.Factory);
        var setup = await prizes.GetOrCreateSetupAsync(tournament.Id);
        await prizes.AddCategoryAsync(Category(setup.Id, "Général", 0, 100m));
        var r = tournament.Registrations.Select(x => x.Id).ToList();
        // Each call builds standings from the indices given, best first, so a recalculation with
        // the order reversed would hand the single prize to the third registration.
        Task<List<PrizeAward>> Calculate(params int[] order) => prizes.CalculateAwardsAsync(tournament.Id,
            order.Select((i, rank) => new PlayerStanding(r[i], Guid.NewGuid(), rank + 1, 3 - rank, 2000, null, Gender.Male, FideTitle.None, null)).ToList(),
            tournament.StartDate, AgeCategorySystem.Ffe);
        // The setup is not finalized yet, so this computation stores the award for the first
        // registration.
        await Calculate(0, 1, 2);

        setup.IsFinalized = true;
        await prizes.SaveSetupAsync(setup);
        // Even with the reversed order, both the returned award and the stored row still name the
        // first registration.
        Assert.Equal(r[0], Assert.Single(await Calculate(2, 1, 0)).RegistrationId);
        await using var context = await db.Factory.CreateDbContextAsync();
        Assert.Equal(r[0], (await context.PrizeAwards.SingleAsync()).RegistrationId);
    }

    [Fact]
    public void Fee_is_set_by_the_first_matching_rule()
    {
        // No context factory is given; only CalculateFee is called, on a tournament built in
        // memory.
        var fees = new RegistrationFeeService(null!);
        // The test expects the first matching rule in list order to set both the amount and the
        // label returned.
        var tournament = new Tournament
        {
            StartDate = new DateOnly(2026, 3, 1),
            FeeRules =
            [
                new() { Label = "Titrés", RuleType = FeeRuleType.FideTitleConcerned, MatchingTitles = [FideTitle.GM, FideTitle.IM], Amount = 0m },
                new() { Label = "Jeunes", RuleType = FeeRuleType.MaxAge, MaxAge = 18, Amount = 10m },
                new() { Label = "Early bird", RuleType = FeeRuleType.DateRange, BeforeDate = new DateOnly(2026, 2, 1), Amount = 15m },
                new() { Label = "Tardif", RuleType = FeeRuleType.DateRange, AfterDate = new DateOnly(2026, 2, 25), Amount = 30m },
                new() { Label = "Normal", RuleType = FeeRuleType.Default, Amount = 20m },
            ],
        };
        var adult = new Player { BirthDate = new DateOnly(1990, 5, 5) };
        var day = new DateOnly(2026, 2, 10);

        // The titled rule wins for an IM even though this player has no birth date at all.
        Assert.Equal((0m, "Titrés"), fees.CalculateFee(tournament, new Player { FideTitle = FideTitle.IM }, day));
        // These two birth dates are one day apart. On the tournament's start date the first player
        // is still 18, while the second has just turned 19; on the registration day both are 18.
        // The younger player therefore shows that an age of exactly 18 matches, and the older one
        // that the limit is checked at the start date, so he falls through to the default.
        Assert.Equal((10m, "Jeunes"), fees.CalculateFee(tournament, new Player { BirthDate = new DateOnly(2007, 3, 2) }, day));
        Assert.Equal((20m, "Normal"), fees.CalculateFee(tournament, new Player { BirthDate = new DateOnly(2007, 3, 1) }, day));
        // A registration on the early cutoff day itself and one on the late cutoff day both match,
        // so each bound includes its own day.
        Assert.Equal((15m, "Early bird"), fees.CalculateFee(tournament, adult, new DateOnly(2026, 2, 1)));
        Assert.Equal((30m, "Tardif"), fees.CalculateFee(tournament, adult, new DateOnly(2026, 2, 25)));
        Assert.Equal((20m, "Normal"), fees.CalculateFee(tournament, adult, day));
        // A tournament with no rules yields a zero fee with the fallback label.
        Assert.Equal((0m, "Aucun tarif"), fees.CalculateFee(new Tournament(), adult, day));
    }

    [Fact]
    public async Task Fees_due_are_stored_and_feed_the_prize_pool_summary()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(4, t =>
            t.FeeRules = [new() { Label = "Normal", RuleType = FeeRuleType.Default, Amount = 20m }]);
        // Leaves two registrations paid, one withdrawn, and one active but unpaid.
        tournament.Registrations[0].IsPaid = tournament.Registrations[1].IsPaid = true;
        tournament.Registrations[3].Status = RegistrationStatus.Withdrawn;
        await db.Tournaments.UpdateAsync(tournament);
        var prizes = new PrizeService(db.Factory);
        var setup = await prizes.GetOrCreateSetupAsync(tournament.Id);
        (setup.RedistributionPercent, setup.ExternalContributions) = (80m, 100m);
        await prizes.SaveSetupAsync(setup);

        var fees = new RegistrationFeeService(db.Factory);
        // The fee is stored in a shadow column read back with EF.Property rather than in an entity
        // property. Every row gets the default 20, the withdrawn one included.
        await fees.RecalculateAllFeesAsync(tournament.Id);
        await using (var context = await db.Factory.CreateDbContextAsync())
            Assert.All(await context.TournamentRegistrations.Select(r => EF.Property<decimal?>(r, ZugzwangDbContext.FeeAmount)).ToListAsync(),
                amount => Assert.Equal(20m, amount));

        var summary = await fees.GetPrizePoolSummaryAsync(tournament.Id);
        // The figures trace as follows: three registrations count, with the withdrawn one left
        // out; two are paid and one is unpaid; 3 × 20 = 60 is due and 2 × 20 = 40 is paid. 80% of
        // the 40 paid is 32, leaving 8, and 32 plus the 100 of outside contributions gives 132.
        Assert.Equal(new PrizePoolSummary(3, 2, 1, 60m, 40m, 100m, 80m, 8m, 132m, "EUR"), summary);
    }
}
