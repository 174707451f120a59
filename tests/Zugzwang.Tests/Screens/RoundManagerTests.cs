/*
 * Drives the round management screen and the tournament page through bUnit, using the real
 * services and a temporary database, and checks that pairings, results, round closing, byes, prize
 * awards, online proposals and publication show up both on screen and in storage. Each test builds
 * its own ScreenTestContext. The helpers below prepare rounds through IRoundService directly; the
 * test then opens the page and clicks buttons by their visible text. Dialogs and snackbars render
 * in a separate provider host, so their messages are read from that host's markup rather than from
 * the component under test. Several tests delete a game through a fresh DbContext, behind the
 * screen's back, so that the service refuses the action. The online tests also start a sync test
 * host and read its Tournaments table to see what was published.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Sync;
using Zugzwang.SharedUI.Components;
using Zugzwang.SharedUI.Pages;
using Zugzwang.Tests.Sync;

namespace Zugzwang.Tests.Screens;

/// <summary>RoundManager (étape 9) avec les services réels sur une base temporaire.</summary>
public class RoundManagerTests
{
    [Fact]
    public async Task Generates_a_round_and_takes_a_result_from_its_card()
    {
        await using var ctx = new ScreenTestContext();
        var tournament = await ctx.Db.CreateTournamentAsync(4, t => t.EnableCheckIn = false);
        // The provider host must exist before any click so the refusal snackbar at the end of the
        // test has somewhere to render.
        var host = ctx.RenderProviders();
        var changed = false;
        // OnRoundChanged only sets a flag, and the test waits on that flag before reloading the
        // tournament itself.
        var cut = ctx.Render<RoundManager>(p => p
            .Add(x => x.Tournament, tournament)
            .Add(x => x.CanManage, true)
            .Add(x => x.OnRoundChanged, () => changed = true));

        // Ronde 1 générée ; la page hôte relit alors le tournoi (Tournoi.Reload).
        cut.FindAll("button").First(b => b.TextContent.Trim().StartsWith("Ronde 1")).Click();
        // Generation finishes after the click returns, so the flag is polled rather than read
        // once.
        cut.WaitForAssertion(() => Assert.True(changed));
        // The round is read back through the repository with all its data, and this fresh instance
        // is the one given to the component next.
        tournament = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!;
        var round = Assert.Single(tournament.Rounds);
        // Four players make two boards.
        Assert.Equal(2, round.Games.Count);
        // Passing the reloaded tournament re-renders the component so that the pairing cards
        // exist.
        cut.Render(p => p.Add(x => x.Tournament, tournament));

        // Résultat saisi sur la carte de l'échiquier 1 : « 0-1 ».
        var card = cut.WaitForElement("#pairing-card-1");
        // Buttons are matched on their trimmed text, so the result label must match exactly.
        card.QuerySelectorAll("button").First(b => b.TextContent.Trim() == "0-1").Click();
        var game = round.Games.Single(g => g.Board == 1);
        // .Result blocks inside the assertion lambda, and WaitForAssertion retries that read until
        // the stored result shows up.
        cut.WaitForAssertion(() => Assert.Equal(GameResult.BlackWin,
            ctx.Db.Tournaments.GetByIdWithAllDataAsync(tournament.Id).Result!.Rounds[0].Games.Single(g => g.Id == game.Id).Result));

        // Partie de l'échiquier 2 disparue de la base : le refus du service s'affiche, l'écran ne la change pas.
        var second = round.Games.Single(g => g.Board == 2);
        // A separate DbContext from the shared factory deletes the game directly, so the service
        // finds no row for this id.
        using (var db = ctx.Db.Factory.CreateDbContext())
        {
            db.Games.Remove(db.Games.Single(g => g.Id == second.Id));
            db.SaveChanges();
        }
        // InvokeAsync runs the click on the renderer's dispatcher.
        await cut.InvokeAsync(() => cut.Find("#pairing-card-2").QuerySelectorAll("button").First(b => b.TextContent.Trim() == "1-0").Click());
        // The refusal appears in the provider host's snackbar, not in the component's own markup.
        host.WaitForAssertion(() => Assert.Contains("Partie introuvable.", host.Markup));
        // second belongs to the tournament instance the component holds, so NotPlayed here shows
        // the screen did not apply the refused result locally.
        Assert.Equal(GameResult.NotPlayed, second.Result);
    }

    /// <summary>Ronde suivante appariée, ses résultats saisis par échiquier, puis close si <paramref name="complete"/>.</summary>
    private static async Task PlayRoundAsync(ScreenTestContext ctx, Guid id, bool complete, params GameResult[] results)
    {
        // Rounds are prepared through the service rather than the screen, so a test starts from a
        // known state.
        var rounds = ctx.Services.GetRequiredService<IRoundService>();
        // If pairing returns no round, reading Games throws here.
        var round = (await rounds.GeneratePairingsAsync(id)).Round!;
        // Games are taken in board order and Zip stops at the shorter side, so results[0] goes to
        // board 1 and any board beyond the given results gets no result.
        foreach (var (game, result) in round.Games.OrderBy(g => g.Board).Zip(results))
            await rounds.RecordResultAsync(game.Id, result);
        // When complete is false the round stays open, so the screen can close it itself.
        if (complete) await rounds.CompleteRoundAsync(round.Id);
    }

    /// <summary>Page du tournoi ouverte sur l'onglet « Rondes », les fournisseurs MudBlazor rendus à côté.</summary>
    private static (IRenderedComponent<IComponent> Host, IRenderedComponent<Tournoi> Page) OpenRoundsTab(ScreenTestContext ctx, Guid id)
    {
        // The providers are rendered first so dialogs and snackbars opened by the page land in
        // this host.
        var host = ctx.RenderProviders();
        var page = ctx.Render<Tournoi>(p => p.Add(x => x.Id, id));
        // The page loads the tournament asynchronously; until a tab reading Rondes exists, First
        // throws and the click is retried.
        page.WaitForAssertion(() => page.FindAll(".mud-tab").First(t => t.TextContent.Trim() == "Rondes").Click());
        return (host, page);
    }

    /// <summary>
    /// Retries until a button whose trimmed text equals text exists, then clicks it; the click sits
    /// inside the retried lambda.
    /// </summary>
    private static void Click(IRenderedComponent<IComponent> cut, string text) =>
        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Trim() == text).Click());

    /// <summary>« Cloturer R1 » puis « Terminer » dans la confirmation.</summary>
    private static void CloseRound1((IRenderedComponent<IComponent> Host, IRenderedComponent<Tournoi> Page) screen)
    {
        // The close button is on the page, while its confirmation dialog renders in the provider
        // host.
        Click(screen.Page, "Cloturer R1");
        Click(screen.Host, "Terminer");
    }

    /// <summary>
    /// Only the tab marked active is read, so another round's tab cannot satisfy the check.
    /// </summary>
    private static void AssertShownRound(IRenderedComponent<Tournoi> page, int number) =>
        page.WaitForAssertion(() => Assert.Contains($"Ronde n° {number}", page.Find(".round-tab.active").TextContent));

    [Fact]
    public async Task Generating_round_2_through_the_page_shows_round_2()
    {
        await using var ctx = new ScreenTestContext();
        var tournament = await ctx.Db.CreateTournamentAsync(4, t => t.EnableCheckIn = false);
        // Round 1 is fully scored and completed before the page opens, so the page offers to
        // generate round 2.
        await PlayRoundAsync(ctx, tournament.Id, true, GameResult.WhiteWin, GameResult.Draw);
        var (_, page) = OpenRoundsTab(ctx, tournament.Id);

        // Pairing through the page must also switch the active tab to the new round and offer to
        // close it.
        Click(page, "Ronde 2");
        AssertShownRound(page, 2);
        Assert.Contains("Cloturer R2", page.Markup);
    }

    [Fact]
    public async Task A_round_robin_shows_its_open_round_on_opening_and_after_closing_round_1()
    {
        await using var ctx = new ScreenTestContext();
        // A tuple assignment sets both flags inside the one configuration lambda.
        var tournament = await ctx.Db.CreateTournamentAsync(4, t => (t.IsRoundRobin, t.EnableCheckIn) = (true, false));
        await PlayRoundAsync(ctx, tournament.Id, false, GameResult.WhiteWin, GameResult.Draw); // les 3 rondes appariées
        var screen = OpenRoundsTab(ctx, tournament.Id);

        // With every round already paired, the page opens on round 1.
        AssertShownRound(screen.Page, 1);
        CloseRound1(screen);
        // Once round 1 is closed, the next round becomes the active tab.
        AssertShownRound(screen.Page, 2);
    }

    [Fact]
    public async Task Closing_a_round_stores_prize_awards_that_include_it_and_byes_requested_then_read_as_requested()
    {
        await using var ctx = new ScreenTestContext();
        var tournament = await ctx.Db.CreateTournamentAsync(4, t => t.EnableCheckIn = false);
        var prizes = ctx.Services.GetRequiredService<IPrizeService>();
        // The category is attached to the setup fetched or created here, with one prize of 100 for
        // rank 1.
        var setup = await prizes.GetOrCreateSetupAsync(tournament.Id);
        var general = await prizes.AddCategoryAsync(new PrizeCategory
            { TournamentPrizeSetupId = setup.Id, Name = "Général", Prizes = [new Prize { Rank = 1, Amount = 100m }] });
        // Échiquier 1 : le n° 3 bat le n° 1 ; seul à 1 point, il prend le 1er prix.
        await PlayRoundAsync(ctx, tournament.Id, false, GameResult.BlackWin, GameResult.Draw);
        var screen = OpenRoundsTab(ctx, tournament.Id);

        // Awards are checked only after the screen has closed round 1.
        CloseRound1(screen);
        // tournament is the instance returned at creation; its registrations carry the pairing
        // numbers.
        var third = tournament.Registrations.Single(r => r.PairingNumber == 3).Id;
        // A fresh DbContext is opened on each retry, so every attempt sees the latest rows.
        screen.Page.WaitForAssertion(() =>
        {
            using var db = ctx.Db.Factory.CreateDbContext();
            Assert.Equal(third, db.PrizeAwards.Single(a => a.PrizeId == general.Prizes[0].Id).RegistrationId);
        });

        // Gestion des BYE : le BYE demandé pour la ronde 2 s'y lit aussitôt (un second clic l'annulerait).
        Click(screen.Page, "BYE");
        Click(screen.Host, "BYE");
        screen.Host.WaitForAssertion(() => Assert.Contains("R2 demande", screen.Host.Find(".mud-dialog").TextContent));
        Assert.Contains(screen.Host.FindAll(".mud-dialog button"), b => b.TextContent.Trim() == "Annuler");

        // Un second BYE dans la même ouverture se lit aussi comme demandé.
        Click(screen.Host, "BYE");
        // Click takes the first button still reading BYE, so this click requests a second bye, and
        // two chips must now read as requested.
        screen.Host.WaitForAssertion(() => Assert.Equal(2,
            screen.Host.FindAll(".mud-dialog .mud-chip").Count(c => c.TextContent.Contains("R2 demande"))));
    }

    [Fact]
    public async Task A_round_that_cannot_be_paired_shows_the_engine_reason()
    {
        await using var ctx = new ScreenTestContext();
        var tournament = await ctx.Db.CreateTournamentAsync(4, t => t.EnableCheckIn = false);
        await PlayRoundAsync(ctx, tournament.Id, true, GameResult.WhiteWin, GameResult.WhiteWin);
        // Les joueurs de l'échiquier 2 demandent un BYE pour la ronde 2 : restent ceux de l'échiquier 1, déjà opposés.
        var rounds = ctx.Services.GetRequiredService<IRoundService>();
        // The board 2 players are taken from the stored round 1 so that their registration ids are
        // real.
        var board2 = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!.Rounds[0].Games.Single(g => g.Board == 2);
        await rounds.RequestByeAsync(board2.WhiteRegistrationId, 2);
        await rounds.RequestByeAsync(board2.BlackRegistrationId, 2);
        var (host, page) = OpenRoundsTab(ctx, tournament.Id);

        Click(page, "Ronde 2");
        // The pairing failure reaches the user as a snackbar that carries the engine's reason.
        host.WaitForAssertion(() => Assert.Contains("n'ont pas pu etre apparies", host.Find(".mud-snackbar").TextContent));
    }

    [Fact]
    public async Task An_online_proposal_the_service_refuses_stays_pending()
    {
        await using var host = await SyncTestHost.StartAsync();
        await using var ctx = new ScreenTestContext();
        // This is registered after the context's own SyncSettingsStore, and the container resolves
        // the last registration, so services get the host's settings.
        ctx.Services.AddSingleton(host.Get<SyncSettingsStore>());
        var t = await ctx.Db.CreateTournamentAsync(2, t => (t.AllowOnlineResultEntry, t.EnableCheckIn) = (true, false));
        // Two players give a single game, paired directly through the service.
        var game = (await ctx.Services.GetRequiredService<IRoundService>().GeneratePairingsAsync(t.Id)).Round!.Games[0];
        // The proposal is written straight into the online table, with the result stored as its
        // integer enum value.
        await host.Client.ExecuteAsync("INSERT INTO \"ResultSubmissions\" (\"Id\",\"TournamentId\",\"GameId\",\"ProposedResult\",\"SubmittedAt\") VALUES (?,?,?,?,?)",
            [Guid.NewGuid(), t.Id, game.Id, (int)GameResult.Draw, DateTime.UtcNow]);
        var providers = ctx.RenderProviders();
        // The tournament is loaded synchronously with .Result so it can be passed as a parameter.
        var cut = ctx.Render<RoundManager>(p => p.Add(x => x.Tournament, ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id).Result).Add(x => x.CanManage, true));
        // The proposals are fetched from the online table with this button before one can be
        // validated.
        Click(cut, "Charger les propositions");

        // Partie disparue de la base : « Valider » montre le refus et la proposition reste à valider.
        using (var db = ctx.Db.Factory.CreateDbContext())
        {
            db.Games.Remove(db.Games.Single(g => g.Id == game.Id));
            db.SaveChanges();
        }
        Click(cut, "Valider");
        providers.WaitForAssertion(() => Assert.Contains("Partie introuvable.", providers.Markup));
        // A single pending entry, read again from the online side, shows the refused proposal was
        // not consumed.
        Assert.Single(await ctx.Services.GetRequiredService<IResultSubmissionPull>().GetPendingAsync(t.Id));
    }

    [Fact]
    public async Task Unpublishing_sets_it_unpublishable_online_and_the_automatic_publication_leaves_it_alone()
    {
        await using var host = await SyncTestHost.StartAsync();
        await using var ctx = new ScreenTestContext();
        // Built by hand on the host's client and settings and registered as ISyncService, so the
        // component uses this same instance.
        var sync = new TursoSyncService(host.Get<SyncSettingsStore>(), host.Client, ctx.Db.Factory);
        ctx.Services.AddSingleton<ISyncService>(sync);
        var t = await ctx.Db.CreateTournamentAsync(2);
        // This first sync creates the online row that the rest of the test inspects.
        Assert.True((await sync.SyncTournamentAsync(t.Id)).Success);
        // Reads one column of this tournament's online row; integer columns come back as long
        // values, hence 1L and 0L.
        async Task<object?> Online(string column) =>
            (await host.Client.QueryAsync($"SELECT \"{column}\" FROM \"Tournaments\" WHERE \"Id\" = ?", [t.Id]))[0][column];
        Assert.Equal(1L, await Online("IsPublishable"));

        var providers = ctx.RenderProviders();
        var cut = ctx.Render<RoundManager>(p => p.Add(x => x.Tournament, t).Add(x => x.CanManage, true));
        // The switch is found by its label, and changing its input to false unpublishes the
        // tournament without any other save.
        await cut.FindComponents<MudSwitch<bool>>().Single(s => s.Instance.Label == "ANNULER la publication").Find("input")
            .ChangeAsync(new ChangeEventArgs { Value = false });
        Assert.Equal(0L, await Online("IsPublishable"));

        // Renommé ensuite en local : le passage automatique n'envoie rien.
        t.Name = "Open renommé";
        // The rename is saved locally only.
        await ctx.Db.Tournaments.UpdateAsync(t);
        using var publisher = new SessionAutoPublisher(sync, t.Id, ctx.Db.Tournaments) { IntervalMinutes = 0, Enabled = true };
        // Polls once a second, for at most 100 seconds, while the publisher is idle or running.
        for (var i = 0; i < 100 && publisher.State is PeriodicTaskState.Idle or PeriodicTaskState.Running; i++)
            await Task.Delay(1000);
        // The publisher ends Disabled, and the online name is still the one sent by the first
        // sync.
        Assert.Equal(PeriodicTaskState.Disabled, publisher.State);
        Assert.Equal("Open test", await Online("Name"));

        // « Publier » de la page du tournoi le rend d'abord publiable, comme l'interrupteur.
        ctx.Services.GetRequiredService<SyncSettingsStore>().Load().SkipPublishConfirmation = true;
        var page = ctx.Render<Tournoi>(p => p.Add(x => x.Id, t.Id));
        Click(page, "Publier");
        // Publishing can take longer than the default wait, hence the ten-second timeout.
        providers.WaitForAssertion(() => Assert.Contains("Tournoi publié.", providers.Markup), TimeSpan.FromSeconds(10));
        Assert.Equal(1L, await Online("IsPublishable"));
        // The local row is publishable again as well.
        Assert.True((await ctx.Db.Tournaments.GetByIdAsync(t.Id))!.IsPublishable);
    }
}
