/*
 * Checks the pure helpers behind the screens on hand-built data, with no database: prize icons
 * computed from standings and a prize setup, standings order and ranks computed from rounds, and
 * flag codes mapped from federation codes.
 */
using Zugzwang.Application.DTOs;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.SharedUI.Components;
using Zugzwang.SharedUI.Helpers;

namespace Zugzwang.Tests.Screens;

public class ScreenRulesTests
{
    [Fact]
    public void Prize_icons_follow_the_ranking_the_categories_and_the_cumulation_rule()
    {
        // The value next to the rank is 5 - rank, so ranks 1 to 4 get 4, 3, 2 and 1.
        static PlayerStanding P(int rank, Gender gender, int elo) =>
            new(Guid.NewGuid(), Guid.NewGuid(), rank, 5 - rank, elo, null, gender, FideTitle.None, null);
        // a and d are male, b and c are female, and only d is under 1450.
        var (a, b, c, d) = (P(1, Gender.Male, 2000), P(2, Gender.Female, 1900), P(3, Gender.Female, 1500), P(4, Gender.Male, 1400));
        var setup = new TournamentPrizeSetup
        {
            MinPlayersPerCategory = 2,
            Categories =
            [
                new PrizeCategory { Type = 0, SortOrder = 0, Prizes = [new Prize { Rank = 1 }, new Prize { Rank = 2 }] },
                new PrizeCategory { Type = 3, SortOrder = 1, GenderFilter = Gender.Female, Prizes = [new Prize { Rank = 1 }] },
                // Un seul joueur sous 1450 : la catégorie n'est pas dotée.
                new PrizeCategory { Type = 1, SortOrder = 2, EloMax = 1450, Prizes = [new Prize { Rank = 1 }] },
            ]
        };
        // The standings are passed in reverse order, so the prizes must follow the ranks the
        // standings carry and not their position in the list.
        Dictionary<Guid, List<PrizeEntry>> Map() => PrizeIconHelper.ComputePrizeMapFromStandings(
            setup, [d, c, b, a], new DateOnly(2025, 6, 1), AgeCategorySystem.None, [], AgeCalculationMode.ExactDate);

        var map = Map();
        // Without cumulation, the two general prizes go to ranks 1 and 2.
        Assert.Equal([new PrizeEntry(0, 1)], map[a.RegistrationId]);
        Assert.Equal([new PrizeEntry(0, 2)], map[b.RegistrationId]);
        Assert.Equal([new PrizeEntry(3, 1)], map[c.RegistrationId]); // b a déjà un prix : pas de cumul
        // d is alone under 1450, below the minimum of two players, so d gets nothing.
        Assert.False(map.ContainsKey(d.RegistrationId));
        // The symbols come from the prize ranks, here rank 2 for b.
        Assert.Equal("2e", PrizeIconHelper.GetPdfSymbols(map, b.RegistrationId));

        // With cumulation, b keeps the women's prize as well, so c loses it and the symbols list
        // both prizes in category order.
        setup.AllowCumulation = true;
        map = Map();
        Assert.Equal([new PrizeEntry(0, 2), new PrizeEntry(3, 1)], map[b.RegistrationId]);
        Assert.False(map.ContainsKey(c.RegistrationId));
        Assert.Equal("2e 1er", PrizeIconHelper.GetPdfSymbols(map, b.RegistrationId));
    }

    [Fact]
    public void Standings_break_equal_scores_with_the_tournament_tiebreaks_then_elo()
    {
        // The registrations differ only by Elo; the scores come from the games and byes below.
        TournamentRegistration R(int elo) => new() { EloAtRegistration = elo };
        var (a, b, c, d, e) = (R(2000), R(1900), R(1600), R(1700), R(1500));
        Game G(TournamentRegistration w, TournamentRegistration bl, GameResult r) =>
            new() { WhiteRegistrationId = w.Id, BlackRegistrationId = bl.Id, Result = r };
        var t = new Tournament
        {
            Registrations = [a, b, c, d, e],
            Rounds =
            [
                new Round { RoundNumber = 1, Status = RoundStatus.Completed, ByeRegistrationId = e.Id,
                    Games = [G(a, b, GameResult.WhiteWin), G(c, d, GameResult.WhiteWin)] },
                new Round { RoundNumber = 2, Status = RoundStatus.Completed, ByeRegistrationId = d.Id,
                    Games = [G(a, c, GameResult.WhiteWin), G(b, e, GameResult.BlackWin)] },
            ]
        };
        // c et d ont 1 point : c a le meilleur Buchholz (3 contre 1), d le meilleur Elo.
        Guid[] Order() => StandingsHelper.BuildPlayerStandings(t).Select(s => s.RegistrationId).ToArray();

        t.TiebreakRules = [TiebreakType.Buchholz];
        // a and e lead with two points each, e's bye counting as one point; c comes before d on
        // Buchholz, and b is last.
        Assert.Equal([a.Id, e.Id, c.Id, d.Id, b.Id], Order());
        t.TiebreakRules = [];
        // With no tiebreak rule, Elo alone separates c and d.
        Assert.Equal([a.Id, e.Id, d.Id, c.Id, b.Id], Order());
        // The ranks run 1 to 5, with no shared place even for equal scores.
        Assert.Equal([1, 2, 3, 4, 5], StandingsHelper.BuildPlayerStandings(t).Select(s => s.Rank));
    }

    [Fact]
    public void Flags_map_fide_codes_to_iso_codes()
    {
        // Spaces around the code are ignored, lowercase input is accepted, and England maps to a
        // subdivision code.
        Assert.Equal(("de", "gb-eng", "fr"), (FlagHelper.GetIso2("GER"), FlagHelper.GetIso2("ENG"), FlagHelper.GetIso2(" fra ")));
        // Unknown and empty codes have no flag.
        Assert.False(FlagHelper.HasFlag("XYZ"));
        Assert.False(FlagHelper.HasFlag(""));
    }
}
