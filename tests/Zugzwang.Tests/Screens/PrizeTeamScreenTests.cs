/*
 * Tests the prize setup dialog, the fees editor, the team edit dialog, team pairings and the team
 * views, on real services. Prize and fee tests compare what the dialogs edit with the results of
 * IPrizeService and IRegistrationFeeService. Team tests build tournaments through
 * TeamTournamentAsync, change settings straight through a DbContext when needed, pair with a
 * RoundService built on ctx.Db.Factory, and check the games by mapping each registration to its
 * team. TeamMatches and the Key helper of RoundServiceTests turn the games of a round into one
 * entry per team pair.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;
using Zugzwang.SharedUI.Components;
using Zugzwang.Tests.Tournaments;

namespace Zugzwang.Tests.Screens;

public class PrizeTeamScreenTests
{
    /// <summary>
    /// Finds the input of the decimal field with this label; the constraint lets it serve any
    /// MudBaseInput&lt;decimal&gt; type.
    /// </summary>
    private static AngleSharp.Dom.IElement Field<TField>(IRenderedComponent<IComponent> cut, string label)
        where TField : MudBaseInput<decimal>
        => cut.FindComponents<TField>().Single(f => f.Instance.Label == label).Find("input");

    /// <summary>
    /// Single throws when no button or more than one carries the text.
    /// </summary>
    private static void Click(IRenderedComponent<IComponent> cut, string text)
        => cut.FindAll("button").Single(b => b.TextContent.Trim() == text).Click();

    /// <summary>
    /// Checks that the prize pool the dialog shows follows the paid fees, the clamped
    /// redistribution percent and the external contributions.
    /// </summary>
    [Fact]
    public async Task Prize_setup_dialog_sets_the_prize_pool_within_its_bounds()
    {
        await using var ctx = new ScreenTestContext();
        // Three players at a 20 fee each.
        var t = await ctx.Db.CreateTournamentAsync(3, t => t.DefaultFeeAmount = 20m);
        // Pairing numbers 1 and 2 paid: 2 of 3, 40 paid in fees.
        foreach (var r in t.Registrations.Where(r => r.PairingNumber <= 2)) r.IsPaid = true;
        await ctx.Db.Tournaments.UpdateAsync(t);
        var prizes = ctx.Services.GetRequiredService<IPrizeService>();
        var fees = ctx.Services.GetRequiredService<IRegistrationFeeService>();
        var setup = await prizes.GetOrCreateSetupAsync(t.Id);
        var pool = await fees.GetPrizePoolSummaryAsync(t.Id);

        // The dialog receives the paid fees and counts from the fee service summary.
        var (cut, dialog) = await ctx.ShowDialogAsync(new DialogParameters<PrizeSetupDialog>
        {
            { x => x.Setup, setup }, { x => x.TotalPaidFees, pool.TotalPaidFees },
            { x => x.PaidCount, pool.PaidCount }, { x => x.TotalRegistrations, pool.TotalRegistrations },
        });
        Assert.Contains("Inscriptions (2/3)", cut.Markup);
        Assert.Contains("<strong>40 EUR</strong>", cut.Markup);

        // 150 is stored as 100, per the check below.
        Field<MudNumericField<decimal>>(cut, "Redistribution des inscriptions").Input("150"); // borné à 100 %
        Field<MudNumericField<decimal>>(cut, "Contributions externes (sponsors)").Input("100");
        // The only int numeric field is the minimum players per category.
        cut.FindComponents<MudNumericField<int>>().Single().Find("input").Change("0");           // au moins 1 joueur
        // The first switch is the cumulation option.
        cut.FindComponents<MudSwitch<bool>>()[0].Find("input").Change(true);
        // 100% of 40 paid plus 100 external gives 140.
        cut.WaitForAssertion(() => Assert.Contains("<strong>140 EUR</strong>", cut.Markup)); // rendu après l'événement (MudBlazor 9)
        // Matched on text content, so the sentence is found even if markup splits it.
        Assert.Contains("Un joueur peut remporter un prix général ET un prix de catégorie.", string.Concat(cut.Nodes.Select(n => n.TextContent)));
        // Saving closes the dialog without cancelling it.
        Click(cut, "Enregistrer");

        Assert.False((await dialog.Result)!.Canceled);
        // The dialog edited the Setup object passed to it, since saving that object afterwards
        // stores the values typed.
        await prizes.SaveSetupAsync(setup);
        var saved = (await prizes.GetSetupAsync(t.Id))!;
        Assert.Equal((100m, 100m, 1, true), (saved.RedistributionPercent, saved.ExternalContributions, saved.MinPlayersPerCategory, saved.AllowCumulation));
        // The fee service gives the same 140 pool from the saved setup.
        Assert.Equal(140m, (await fees.GetPrizePoolSummaryAsync(t.Id)).PrizePool);
    }

    /// <summary>
    /// Checks that a category with two prizes, set in the dialog, is awarded to the top two players
    /// when round 1 is closed from RoundManager.
    /// </summary>
    [Fact]
    public async Task Prize_setup_dialog_adds_a_category_with_two_prizes_awarded_when_the_round_is_closed()
    {
        await using var ctx = new ScreenTestContext();
        var t = await ctx.Db.CreateTournamentAsync(4, t => t.EnableCheckIn = false);
        var (cut, dialog) = await ctx.ShowDialogAsync(new DialogParameters<PrizeSetupDialog>
        {
            { x => x.Setup, await ctx.Services.GetRequiredService<IPrizeService>().GetOrCreateSetupAsync(t.Id) },
        });
        // One category, then two prize rows inside it.
        Click(cut, "Ajouter une catégorie");
        Click(cut, "Ajouter un prix");
        Click(cut, "Ajouter un prix");
        cut.FindComponents<MudTextField<string>>().Single(f => f.Instance.Label == "Catégorie").Find("input").Change("Général");
        // The two prize amounts, in the order the prizes were added: 100 for the first, 50 for the
        // second.
        var amounts = cut.FindComponents<MudNumericField<decimal?>>();
        amounts[0].Find("input").Change("100");
        amounts[1].Find("input").Change("50");
        Click(cut, "Enregistrer");
        Assert.False((await dialog.Result)!.Canceled);

        // Ronde 1 jouée (le mieux classé gagne chaque partie), puis close depuis RoundManager.
        var rounds = ctx.Services.GetRequiredService<IRoundService>();
        await rounds.GeneratePairingsAsync(t.Id);
        t = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id))!;
        // Maps each registration to its pairing number, used both to pick winners and to read the
        // awards.
        var seed = t.Registrations.ToDictionary(r => r.Id, r => r.PairingNumber);
        // In each game the player with the lower pairing number wins.
        foreach (var g in t.Rounds[0].Games)
            await rounds.RecordResultAsync(g.Id, seed[g.WhiteRegistrationId] < seed[g.BlackRegistrationId] ? GameResult.WhiteWin : GameResult.BlackWin);
        t = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id))!;
        var manager = ctx.Render<RoundManager>(p => p.Add(x => x.Tournament, t).Add(x => x.CanManage, true));
        // Closing the round asks for confirmation; "Terminer" is looked up in the dialog host and
        // retried until it appears.
        Click(manager, "Cloturer R1");
        cut.WaitForAssertion(() => Click(cut, "Terminer"));

        // Awards are written after the round closes, so each retry reads them through a fresh
        // DbContext.
        manager.WaitForAssertion(() =>
        {
            using var db = ctx.Db.Factory.CreateDbContext();
            // AsEnumerable runs the projection in memory, since it looks up pairing numbers in a
            // local dictionary; expected: seed 1 gets 100, seed 2 gets 50.
            Assert.Equal<(int, decimal?)>([(1, 100m), (2, 50m)], db.PrizeAwards.AsEnumerable()
                .Select(a => (seed[a.RegistrationId], a.AmountAwarded)).OrderBy(a => a.Item1));
        });
    }

    /// <summary>
    /// Checks that the fees editor sets the default fee through its callback and edits the rule
    /// list in place, and that a Default rule then sets every player's fee.
    /// </summary>
    [Fact]
    public async Task Fees_editor_rules_override_the_default_fee_each_player_owes()
    {
        await using var ctx = new ScreenTestContext();
        var t = await ctx.Db.CreateTournamentAsync(3);
        ctx.RenderProviders();
        // FeeRules is passed as the tournament's own list, and DefaultFeeAmountChanged writes back
        // into the tournament.
        var cut = ctx.Render<FeesEditor>(p => p
            .Add(x => x.FeeRules, t.FeeRules)
            .Add(x => x.DefaultFeeAmount, t.DefaultFeeAmount)
            .Add(x => x.DefaultFeeAmountChanged, v => t.DefaultFeeAmount = v));
        Assert.Contains("Aucune regle. Le tarif par defaut sera applique a tous les joueurs.", cut.Markup);

        Field<MudNumericField<decimal>>(cut, "Tarif par defaut").Change("20");
        Click(cut, "Ajouter une regle");
        var label = cut.FindComponents<MudTextField<string>>().Single().Find("input");
        // A value is typed and then cleared, so the required check runs on a change and shows its
        // message.
        label.Change("x");
        label.Change("");
        Assert.Contains("Le libelle est obligatoire", cut.Markup);
        label.Change("Tarif unique");
        Field<MudNumericField<decimal>>(cut, "Montant").Change("15");

        // The new rule was added straight to t.FeeRules.
        var rule = Assert.Single(t.FeeRules);
        Assert.Equal(("Tarif unique", FeeRuleType.Default, 15m, 20m), (rule.Label, rule.RuleType, rule.Amount, t.DefaultFeeAmount));
        await ctx.Db.Tournaments.UpdateAsync(t);
        // Three players at the rule's 15 each give 45, not the default 20.
        Assert.Equal(45m, (await ctx.Services.GetRequiredService<IRegistrationFeeService>().GetPrizePoolSummaryAsync(t.Id)).TotalExpectedFees);
    }

    /// <summary>
    /// Checks that titles chosen in a title rule's select are written into the rule's
    /// MatchingTitles.
    /// </summary>
    [Fact]
    public async Task Fees_editor_title_rule_keeps_the_titles_chosen()
    {
        await using var ctx = new ScreenTestContext();
        var rules = new List<RegistrationFeeRule> { new() { Label = "Titrés", RuleType = FeeRuleType.FideTitleConcerned } };
        ctx.RenderProviders();
        var cut = ctx.Render<FeesEditor>(p => p.Add(x => x.FeeRules, rules));
        var titles = cut.FindComponent<MudSelect<FideTitle>>();
        // Raises the select's SelectedValuesChanged on the dispatcher with two titles instead of
        // clicking menu items.
        await cut.InvokeAsync(() => titles.Instance.SelectedValuesChanged.InvokeAsync([FideTitle.GM, FideTitle.IM]));
        Assert.Equal([FideTitle.GM, FideTitle.IM], rules[0].MatchingTitles);
    }

    /// <summary>
    /// Checks that the team edit dialog requires a club name, suggests the next team number for the
    /// club, and seats the chosen players on their boards.
    /// </summary>
    [Fact]
    public async Task Team_edit_dialog_creates_a_club_team_with_its_boards()
    {
        await using var ctx = new ScreenTestContext();
        // Three players, teams of two, composed by club.
        var t = await ctx.Db.CreateTournamentAsync(3, t =>
            (t.IsTeamTournament, t.TeamSize, t.TeamCompositionMode) = (true, 2, TeamCompositionMode.Club));
        var regs = t.Registrations.OrderBy(r => r.PairingNumber).ToList();
        var (cut, dialog) = await ctx.ShowDialogAsync(new DialogParameters<TeamEditDialog>
        {
            { x => x.Tournament, t }, { x => x.AllRegistrations, t.Registrations },
            { x => x.NextClubNumberByClub, new Dictionary<string, int> { ["echiquier nantais"] = 2 } },
        });
        // With no board filled the create button is disabled.
        Assert.True(cut.FindAll("button").Single(b => b.TextContent.Trim() == "Creer l'equipe").HasAttribute("disabled"));

        // Picks a registration in the board select at this index, on the renderer's dispatcher.
        Task Board(int index, Guid id) => cut.InvokeAsync(() => cut.FindComponents<MudSelect<Guid?>>()[index].Instance.SelectOption((Guid?)id));
        await Board(0, regs[1].Id);
        Click(cut, "Creer l'equipe");
        // With a board set but no club name, creation is refused with this message.
        Assert.Contains("Le nom du club est obligatoire.", cut.Markup);

        cut.FindComponents<MudTextField<string>>().Single().Find("input").Change("Echiquier Nantais");
        await Board(1, regs[2].Id);
        Assert.Contains("1 equipe(s) deja inscrite(s) pour ce club. Suggestion : 2.", cut.Markup);
        Click(cut, "Creer l'equipe");

        Assert.False((await dialog.Result)!.Canceled);
        var team = Assert.Single(await ctx.Services.GetRequiredService<ITeamRepository>().GetByTournamentAsync(t.Id));
        // The team is named after the club and the suggested number, and stores 2 as its club
        // number.
        Assert.Equal(("Echiquier Nantais 2", 2, 2150), (team.Name, team.ClubNumber, team.AverageEloAtRegistration));
        var seats = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id))!.Registrations.OrderBy(r => r.PairingNumber)
            .Select(r => (r.TeamId, r.BoardNumber));
        // The first player stays out of any team; the second and third sit on boards 1 and 2.
        Assert.Equal([(null, null), (team.Id, 1), (team.Id, 2)], seats);
    }

    /// <summary>Tournoi par équipes de 2, une équipe par catégorie donnée ; l'échiquier 1 de chaque équipe est son joueur le moins bien classé.</summary>
    private static async Task<Tournament> TeamTournamentAsync(ScreenTestContext ctx, params string?[] categories)
    {
        // Two registrations per team: n categories give 2n players.
        var t = await ctx.Db.CreateTournamentAsync(2 * categories.Length, t => (t.IsTeamTournament, t.TeamSize) = (true, 2));
        var teams = ctx.Services.GetRequiredService<ITeamRepository>();
        for (var k = 0; k < categories.Length; k++)
        {
            // Average Elo goes down by 10 per team: 2000, 1990, 1980 and so on.
            var team = new Team { TournamentId = t.Id, Name = $"Equipe {k + 1}", CategoryName = categories[k], AverageEloAtRegistration = 2000 - 10 * k };
            await teams.AddAsync(team);
            // Team k takes registration k on board 2 and registration k+n on board 1; with four
            // teams, team 1 holds registrations 0 and 4.
            await teams.UpdateMembershipAsync([(t.Registrations[k].Id, team.Id, 2), (t.Registrations[k + categories.Length].Id, team.Id, 1)]);
        }
        // Reloads so teams and memberships come back with the tournament.
        return (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id))!;
    }

    /// <summary>
    /// Checks that two team rounds pair each team once per round, group the boards of a match
    /// together, alternate colours and repeat no match.
    /// </summary>
    [Fact]
    public async Task Team_rounds_pair_each_team_once_on_grouped_boards_without_rematch()
    {
        await using var ctx = new ScreenTestContext();
        var t = await TeamTournamentAsync(ctx, null, null, null, null);
        // Built directly on the context factory rather than resolved from the services.
        var rounds = new RoundService(ctx.Db.Factory);
        for (var n = 1; n <= 2; n++)
            await RoundServiceTests.PlayAndCloseAsync(rounds, (await rounds.GeneratePairingsAsync(t.Id)).Round!);

        t = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id))!;
        var teamOf = t.Registrations.ToDictionary(r => r.Id, r => r.TeamId!.Value);
        var meetings = new List<HashSet<Guid>>();
        foreach (var round in t.Rounds)
        {
            // Échiquiers 1-2 puis 3-4 : chacun à sa place dans l'équipe, couleurs inversées au second.
            Assert.Equal([1, 2, 3, 4], round.Games.Select(g => g.Board));
            // For both players of each game, PlayerInTeamAt must find a player at that game's
            // board.
            Assert.All(round.Games, g => Assert.True(t.PlayerInTeamAt(g.WhiteRegistrationId, g.Board) is not null && t.PlayerInTeamAt(g.BlackRegistrationId, g.Board) is not null));
            var boards = round.Games.Select(g => (White: teamOf[g.WhiteRegistrationId], Black: teamOf[g.BlackRegistrationId])).ToList();
            // Boards 2 and 4 hold the same team pairs as boards 1 and 3 with colours swapped.
            Assert.Equal([(boards[0].Black, boards[0].White), (boards[2].Black, boards[2].White)], [boards[1], boards[3]]);
            // One entry per match: the first two entries come from round 1, the next two from
            // round 2.
            meetings.AddRange([[boards[0].White, boards[0].Black], [boards[2].White, boards[2].Black]]);
        }
        // The two matches of a round involve four different teams, so each team plays once.
        Assert.Equal(4, meetings.Take(2).SelectMany(m => m).Distinct().Count());
        Assert.Equal(4, meetings.Skip(2).SelectMany(m => m).Distinct().Count());
        // No round 2 match repeats a round 1 pair.
        Assert.DoesNotContain(meetings.Skip(2), m => meetings.Take(2).Any(m.SetEquals));

        var view = ctx.Render<TeamStandingsView>(p => p.Add(x => x.Tournament, t));
        // The fifth cell of every team's row reads "2" after two rounds.
        Assert.Equal(["2", "2", "2", "2"], view.FindAll("tbody tr").Select(r => r.Children[4].TextContent));
    }

    /// <summary>
    /// Checks that with a team size of 1 only board 1 players are paired and the board 2 players
    /// sit out.
    /// </summary>
    [Fact]
    public async Task Team_round_leaves_out_the_reserves_beyond_the_team_size()
    {
        await using var ctx = new ScreenTestContext();
        var t = await TeamTournamentAsync(ctx, null, null);
        using (var db = ctx.Db.Factory.CreateDbContext())
        {
            db.Tournaments.Single(x => x.Id == t.Id).TeamSize = 1; // l'échiquier 2 de chaque équipe est remplaçant
            db.SaveChanges();
        }
        // Board 1 players are registrations 2 and 3 (k+n with n=2), so they are the only game.
        var game = Assert.Single((await new RoundService(ctx.Db.Factory).GeneratePairingsAsync(t.Id)).Round!.Games);
        Assert.Equal(RoundServiceTests.Key(t.Registrations[2].Id, t.Registrations[3].Id),
            RoundServiceTests.Key(game.WhiteRegistrationId, game.BlackRegistrationId));
    }

    /// <summary>Les rencontres d'une ronde par équipes : la paire d'équipes de chaque partie.</summary>
    private static HashSet<(Guid, Guid)> TeamMatches(Tournament t, Round round)
    {
        // Every registration here belongs to a team, so TeamId is read as non-null.
        var teamOf = t.Registrations.ToDictionary(r => r.Id, r => r.TeamId!.Value);
        // One entry per team pair, so the two board games of a match collapse into one.
        return round.Games.Select(g => RoundServiceTests.Key(teamOf[g.WhiteRegistrationId], teamOf[g.BlackRegistrationId])).ToHashSet();
    }

    /// <summary>
    /// Checks that round 1 pairs teams by their average Elo rather than in creation order.
    /// </summary>
    [Fact]
    public async Task Team_round_1_pairs_the_teams_by_average_rating_not_by_creation_order()
    {
        await using var ctx = new ScreenTestContext();
        var t = await TeamTournamentAsync(ctx, null, null, null, null);
        // « Coupe » : Bron A (2023), Bron B (1623), Garde A (1880), Garde B (1545), créées dans cet ordre.
        var ids = t.Teams.OrderBy(x => x.Name).Select(x => x.Id).ToList();
        // Ids are taken in name order, Equipe 1 to 4, and zipped with these averages.
        using (var db = ctx.Db.Factory.CreateDbContext())
        {
            foreach (var (id, elo) in ids.Zip([2023, 1623, 1880, 1545]))
                db.Teams.Single(x => x.Id == id).AverageEloAtRegistration = elo;
            db.SaveChanges();
        }
        // Ranked by Elo, ids[0] is first, ids[2] second, ids[1] third and ids[3] fourth, so 1-3
        // and 2-4 give ids[0]-ids[1] and ids[2]-ids[3].
        var round = (await new RoundService(ctx.Db.Factory).GeneratePairingsAsync(t.Id)).Round!;

        // Rangées par Elo : Bron A, Garde A, Bron B, Garde B ; 1-3 et 2-4.
        Assert.True(TeamMatches(t, round).SetEquals([RoundServiceTests.Key(ids[0], ids[1]), RoundServiceTests.Key(ids[2], ids[3])]));
    }

    /// <summary>
    /// Checks a four-team round robin: three rounds, each team once per round, each of the six
    /// pairs once.
    /// </summary>
    [Fact]
    public async Task Team_round_robin_gives_each_team_one_match_a_round_and_every_pair_once()
    {
        await using var ctx = new ScreenTestContext();
        var t = await TeamTournamentAsync(ctx, null, null, null, null);
        using (var db = ctx.Db.Factory.CreateDbContext())
        {
            db.Tournaments.Single(x => x.Id == t.Id).IsRoundRobin = true;
            db.SaveChanges();
        }
        // A round robin generates all its rounds in one call.
        Assert.True((await new RoundService(ctx.Db.Factory).GeneratePairingsAsync(t.Id)).Success);

        t = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id))!;
        Assert.Equal([1, 2, 3], t.Rounds.Select(r => r.RoundNumber));
        var matches = t.Rounds.Select(r => TeamMatches(t, r)).ToList();
        // Each round's matches cover all four teams.
        Assert.All(matches, m => Assert.Equal(4, m.SelectMany(p => new[] { p.Item1, p.Item2 }).Distinct().Count()));
        // Four teams make six distinct pairs, all met over the three rounds.
        Assert.Equal(6, matches.SelectMany(m => m).Distinct().Count());
        // Each round has four games on boards 1 to 4.
        Assert.All(t.Rounds, r => Assert.Equal([1, 2, 3, 4], r.Games.Select(g => g.Board)));
    }

    /// <summary>
    /// Checks that the "Sans categorie" chip filters the team standings to teams without a category
    /// and becomes the active chip.
    /// </summary>
    [Fact]
    public async Task Team_standings_no_category_chip_shows_the_uncategorised_teams_alone()
    {
        await using var ctx = new ScreenTestContext();
        // Team 1 is in "Open" and team 2 has no category.
        var view = ctx.Render<TeamStandingsView>(p => p.Add(x => x.Tournament, TeamTournamentAsync(ctx, "Open", null).Result));
        view.FindAll("button").Single(b => b.TextContent.StartsWith("Sans categorie")).Click();

        Assert.Contains("Equipe 2", Assert.Single(view.FindAll("tbody tr")).TextContent);
        Assert.StartsWith("Sans categorie", Assert.Single(view.FindAll(".zg-team-cat-chip.active")).TextContent);
    }

    /// <summary>
    /// Checks that the round manager's search box filters the pairing cards of team matches.
    /// </summary>
    [Fact]
    public async Task Round_manager_search_filters_the_games_of_team_matches()
    {
        await using var ctx = new ScreenTestContext();
        var t = await TeamTournamentAsync(ctx, null, null);
        await new RoundService(ctx.Db.Factory).GeneratePairingsAsync(t.Id);
        ctx.RenderProviders();
        var manager = ctx.Render<RoundManager>(p => p
            .Add(x => x.Tournament, ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id).Result).Add(x => x.CanManage, true));
        // Two teams of two give two games, shown as two cards.
        Assert.Equal(2, manager.FindAll(".pairing-card").Count);

        manager.FindComponents<MudTextField<string>>().Single(f => f.Instance.Placeholder == "Rechercher par table ou nom...").Find("input").Input("2");
        // Searching "2" leaves only the card with id "pairing-card-2".
        manager.WaitForAssertion(() => Assert.Equal(["pairing-card-2"], manager.FindAll(".pairing-card").Select(c => c.Id)));
    }

    /// <summary>
    /// Checks that a team with no other team in its category is left out of the round.
    /// </summary>
    [Fact]
    public async Task Team_alone_in_its_category_sits_the_round_out()
    {
        await using var ctx = new ScreenTestContext();
        // Three teams of two: one in "Jeunes", two in "Open".
        var t = await TeamTournamentAsync(ctx, "Jeunes", "Open", "Open");
        var round = (await new RoundService(ctx.Db.Factory).GeneratePairingsAsync(t.Id)).Round!;

        var lone = t.Teams.Single(x => x.CategoryName == "Jeunes").Members.Select(m => m.Id).ToList();
        // The two "Open" teams play their two boards, which makes two games.
        Assert.Equal(2, round.Games.Count);
        // No game involves a member of the lone "Jeunes" team.
        Assert.DoesNotContain(round.Games, g => lone.Contains(g.WhiteRegistrationId) || lone.Contains(g.BlackRegistrationId));
    }
}
