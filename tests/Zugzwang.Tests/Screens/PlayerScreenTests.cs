/*
 * Tests the standings, Berger grid and cross-table views and the player dialogs and page, rendered
 * with bUnit on real services. Tournament tests seed a tournament through
 * ctx.Db.CreateTournamentAsync, often write rounds and games straight through a DbContext from
 * ctx.Db.Factory, and reload the tournament with GetByIdWithAllDataAsync before rendering. Dialog
 * tests open through ShowDialogAsync and await dialog.Result to read what the dialog returned.
 * Tests that reach the FFE or FIDE register their options in WithStandIns, pointing at the class
 * fixture's local host, and allow longer waits.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;
using Zugzwang.SharedUI.Components;
using Zugzwang.SharedUI.Pages;
using Zugzwang.Tests.PlayerData;

namespace Zugzwang.Tests.Screens;

/// <summary>
/// xUnit builds one PlayerDataStandIns fixture for the whole class and hands it to each test
/// through the primary constructor.
/// </summary>
public class PlayerScreenTests(PlayerDataStandIns host) : IClassFixture<PlayerDataStandIns>
{
    /// <summary>
    /// Longer timeout for assertions that wait on HTTP calls to the fixture host.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>Contexte des écrans dont les recherches FFE / FIDE vont aux stand-ins démarrés dans le processus.</summary>
    private ScreenTestContext WithStandIns(FfeApiOptions api)
    {
        // The options are registered as singletons on a fresh context, so services built from it
        // read these settings.
        var ctx = new ScreenTestContext();
        ctx.Services.AddSingleton(api);
        // The FFE site searches go to the "/ffe-site/" path under the fixture host's URL.
        ctx.Services.AddSingleton(new FfeSiteOptions { BaseUrl = host.Url + "/ffe-site/" });
        ctx.Services.AddSingleton(host.Fide());
        return ctx;
    }

    /// <summary>
    /// Fills the single MudTextField&lt;string&gt; with this label; Single throws if the label is
    /// missing or repeated.
    /// </summary>
    private static void Type(IRenderedComponent<IComponent> cut, string label, string value)
        => cut.FindComponents<MudTextField<string>>().Single(f => f.Instance.Label == label).Find("input").Change(value);

    /// <summary>Bouton cherché et cliqué sur le dispatcher du rendu : aucun rendu d'arrière-plan ne le périme entre les deux.</summary>
    private static void Click(IRenderedComponent<IComponent> cut, string text)
        => cut.InvokeAsync(() => cut.FindAll("button").Single(b => b.TextContent.Trim() == text).Click()).GetAwaiter().GetResult();

    /// <summary>
    /// Checks the standings table order, points and Buchholz on a hand-built five-player
    /// tournament.
    /// </summary>
    [Fact]
    public async Task Standings_show_the_ranking_with_the_tournament_tiebreaks()
    {
        await using var ctx = new ScreenTestContext();
        // Five players with Buchholz as the only tiebreak.
        var t = await ctx.Db.CreateTournamentAsync(5, t => t.TiebreakRules = [TiebreakType.Buchholz]);
        ctx.RenderProviders();
        var view = ctx.Render<StandingsView>(p => p.Add(x => x.Tournament, t));
        // With no round played, the view shows this notice instead of a table.
        Assert.Contains("Le classement sera disponible apres la premiere ronde.", view.Markup);

        // a, b, c, d, e : c (JOUEUR04) et d (JOUEUR03) ont 1 point, c a le meilleur Buchholz (3 contre 1).
        var r = t.Registrations.OrderBy(x => x.PairingNumber).ToList();
        // c and d are swapped against pairing order so that the higher-numbered player wins the
        // tiebreak.
        var (a, b, c, d, e) = (r[0], r[1], r[3], r[2], r[4]);
        // Builds an unsaved game between two registrations; the rounds below own it.
        Game G(TournamentRegistration w, TournamentRegistration bl, GameResult res) =>
            new() { WhiteRegistrationId = w.Id, BlackRegistrationId = bl.Id, Result = res };
        // Rounds are inserted directly, without RoundService, so the test fixes exactly who met
        // whom and the results.
        await using (var db = await ctx.Db.Factory.CreateDbContextAsync())
        {
            // Round 1: a beats b, c beats d, e has the bye; round 2: a beats c, e beats b with
            // black, d has the bye.
            db.Rounds.AddRange(
                new Round { TournamentId = t.Id, RoundNumber = 1, Status = RoundStatus.Completed, ByeRegistrationId = e.Id,
                    Games = [G(a, b, GameResult.WhiteWin), G(c, d, GameResult.WhiteWin)] },
                new Round { TournamentId = t.Id, RoundNumber = 2, Status = RoundStatus.Completed, ByeRegistrationId = d.Id,
                    Games = [G(a, c, GameResult.WhiteWin), G(b, e, GameResult.BlackWin)] });
            // Points: a 2, e 2 (bye plus win), c 1, d 1 (bye), b 0. Buchholz sums the opponents'
            // points: a 0+1=1, e 0 (the bye adds nothing), c 1+2=3, d 1, b 2+2=4.
            await db.SaveChangesAsync();
        }
        // Reloads the tournament so its registrations carry the rounds and games just stored.
        t = (await ctx.Services.GetRequiredService<ITournamentRepository>().GetByIdWithAllDataAsync(t.Id))!;
        view = ctx.Render<StandingsView>(p => p.Add(x => x.Tournament, t));

        var headers = view.FindAll("thead th").Select(h => h.TextContent.Trim()).ToList();
        // Columns are located by header text, so the test does not depend on their position.
        var (pts, buch) = (headers.IndexOf("Pts"), headers.IndexOf("Buch."));
        var rows = view.FindAll("tbody tr").Select(row => row.QuerySelectorAll("td").Select(td => td.TextContent.Trim()).ToList()).ToList();
        // Ties are broken by Buchholz: a (1) before e (0), c (3) before d (1); the second cell
        // holds the full name.
        Assert.Equal(new[] { a, e, c, d, b }.Select(x => x.Player.FullName), rows.Select(x => x[1]));
        Assert.Equal(["2", "2", "1", "1", "0"], rows.Select(x => x[pts]));
        Assert.Equal(["1", "0", "3", "1", "4"], rows.Select(x => x[buch]));
        Assert.Contains("Apres 2 ronde(s) — 5 joueurs", view.Markup);
    }

    /// <summary>
    /// Checks that the Berger grid and the standings show the same points for a five-player round
    /// robin before and after round 1.
    /// </summary>
    [Fact]
    public async Task Berger_grid_points_match_the_standings_before_and_after_a_round()
    {
        await using var ctx = new ScreenTestContext();
        var t = await ctx.Db.CreateTournamentAsync(5, t => t.IsRoundRobin = true);
        // Resolves the same IRoundService the screens use, for pairing and results alike.
        var rounds = ctx.Services.GetRequiredService<IRoundService>();
        await rounds.GeneratePairingsAsync(t.Id); // toutes les rondes, un exempt par ronde
        var repo = ctx.Services.GetRequiredService<ITournamentRepository>();
        // Reloads so the tournament carries every generated round.
        t = (await repo.GetByIdWithAllDataAsync(t.Id))!;
        ctx.RenderProviders();
        // Before any result, every player's points read "0" in the grid.
        Assert.All(Points(ctx.Render<BergerGridView>(p => p.Add(x => x.Tournament, t))).Values, pts => Assert.Equal("0", pts));

        // Round 1 is found by number, since the generated rounds are not assumed to be in order.
        var first = t.Rounds.Single(r => r.RoundNumber == 1);
        // Every round 1 game is scored a white win, then the round is completed so it counts.
        foreach (var game in first.Games) await rounds.RecordResultAsync(game.Id, GameResult.WhiteWin);
        await rounds.CompleteRoundAsync(first.Id);
        // Reloads again so both views see the recorded results.
        t = (await repo.GetByIdWithAllDataAsync(t.Id))!;
        // Both tables are reduced to maps from player name to points, so only the values per
        // player are compared.
        Assert.Equal(Points(ctx.Render<StandingsView>(p => p.Add(x => x.Tournament, t))),
            Points(ctx.Render<BergerGridView>(p => p.Add(x => x.Tournament, t))));
    }

    /// <summary>Colonne « Pts » (ou <paramref name="column"/>) d'un tableau de classement, par nom de joueur.</summary>
    private static Dictionary<string, string> Points(IRenderedComponent<IComponent> view, string column = "Pts")
    {
        // IndexOf gives -1 when the header is missing, and reading x[-1] below then throws.
        var pts = view.FindAll("thead th").Select(h => h.TextContent.Trim()).ToList().IndexOf(column);
        // The second cell of each row is taken as the player's name; a repeated name makes
        // ToDictionary throw.
        return view.FindAll("tbody tr").Select(row => row.QuerySelectorAll("td").Select(td => td.TextContent.Trim()).ToList())
            .ToDictionary(x => x[1], x => x[pts]);
    }

    /// <summary>
    /// Checks that a bye does not enter the performance rating, and that a player with pairing
    /// number 0 still counts as an opponent.
    /// </summary>
    [Fact]
    public async Task Performance_counts_played_games_only_and_the_grid_bears_an_opponent_left_out_of_it()
    {
        await using var ctx = new ScreenTestContext();
        // Four players in pairing order: r[0] to r[3].
        var t = await ctx.Db.CreateTournamentAsync(4);
        var r = t.Registrations.OrderBy(x => x.PairingNumber).ToList();
        Game G(TournamentRegistration w, TournamentRegistration bl, GameResult res) =>
            new() { WhiteRegistrationId = w.Id, BlackRegistrationId = bl.Id, Result = res };
        // JOUEUR03 : exempt en ronde 1, nulle contre JOUEUR01 (2180) en ronde 2 ; JOUEUR04 (n° 0, hors de la grille) perd contre JOUEUR02.
        await using (var db = await ctx.Db.Factory.CreateDbContextAsync())
        {
            // JOUEUR04's pairing number is set to 0 before the rounds are saved, in the same
            // context.
            db.TournamentRegistrations.Single(x => x.Id == r[3].Id).PairingNumber = 0;
            // Round 1: r[1] beats r[0], r[2] has the bye; round 2: r[2] draws r[0], r[1] beats
            // r[3].
            db.Rounds.AddRange(
                new Round { TournamentId = t.Id, RoundNumber = 1, Status = RoundStatus.Completed, ByeRegistrationId = r[2].Id,
                    Games = [G(r[0], r[1], GameResult.BlackWin)] },
                new Round { TournamentId = t.Id, RoundNumber = 2, Status = RoundStatus.Completed,
                    Games = [G(r[2], r[0], GameResult.Draw), G(r[3], r[1], GameResult.BlackWin)] });
            await db.SaveChangesAsync();
        }
        // Reloads so the registrations carry both rounds and the changed pairing number.
        t = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id))!;
        // The provider host is needed for the player detail dialog opened from the cross table.
        var host = ctx.RenderProviders();

        // JOUEUR03's only played game is a draw with the 2180 player, so its performance is 2180;
        // the same value is expected from the grid, the standings, the cross table, its detail
        // dialog and the three StandingsHelper results.
        Assert.Equal("2180", Points(ctx.Render<BergerGridView>(p => p.Add(x => x.Tournament, t)), "Perf")["JOUEUR03 Test"]);
        Assert.Equal("2180", Points(ctx.Render<StandingsView>(p => p.Add(x => x.Tournament, t)), "Perf")["JOUEUR03 Test"]);
        var cross = ctx.Render<CrossTableView>(p => p.Add(x => x.Tournament, t));
        Assert.Equal("2180", Points(cross, "Perf")["JOUEUR03 Test"]);
        // The first button in JOUEUR03's cross-table row opens its detail dialog inside the
        // provider host.
        cross.FindAll("tbody tr").Single(x => x.TextContent.Contains("JOUEUR03")).QuerySelector("button")!.Click();
        host.WaitForAssertion(() => Assert.Contains("Perf : 2180", host.Find(".mud-dialog").TextContent));
        // De même pour les exports PDF (classement, grille) et les classements des prix.
        Assert.Equal([2180, 2180, 2180], [StandingsHelper.ComputeStandingsData(t, 2, "B", "N").Single(s => s.RegistrationId == r[2].Id).Performance,
            StandingsHelper.ComputeCrossTableData(t, 2, "B", "N").Single(s => s.RegistrationId == r[2].Id).Performance,
            (int?)StandingsHelper.BuildPlayerStandings(t).Single(s => s.RegistrationId == r[2].Id).Performance]);
    }

    /// <summary>
    /// Checks that AddPlayerDialog filters the available players, creates one by hand, and returns
    /// the chosen ids.
    /// </summary>
    [Fact]
    public async Task Add_player_dialog_returns_the_players_picked_for_registration()
    {
        await using var ctx = new ScreenTestContext();
        // A one-player tournament: JOUEUR01 is already registered.
        var t = await ctx.Db.CreateTournamentAsync(1);
        var repo = ctx.Services.GetRequiredService<IPlayerRepository>();
        foreach (var (last, first) in new[] { ("MARTIN", "Paul"), ("MARTINEZ", "Ana"), ("BERNARD", "Luc") })
            await repo.AddAsync(new Player { LastName = last, FirstName = first });
        // Only players not yet in the tournament are offered: the three added here.
        var available = (await repo.GetAllAsync()).Where(p => t.Registrations.All(r => r.PlayerId != p.Id)).ToList();

        var (cut, dialog) = await ctx.ShowDialogAsync(new DialogParameters<AddPlayerDialog>
            { { x => x.AvailablePlayers, available }, { x => x.TournamentName, t.Name } });
        // Before any search the dialog shows its hint and the register button is disabled at zero.
        Assert.Contains("Tapez un nom, un club ou un ID FIDE", cut.Markup);
        Assert.True(cut.FindAll("button").Single(x => x.TextContent.Contains("Inscrire (0)")).HasAttribute("disabled"));

        // Saisie manuelle : seul le joueur créé est coché, pas JOUEUR01 déjà inscrit.
        Click(cut, "Saisir manuellement");
        // Retried until the manual form has replaced the search view.
        cut.WaitForAssertion(() => Type(cut, "Nom", "DUPONT"));
        Type(cut, "Prenom", "Jean");
        Type(cut, "ID FIDE", "20600001");
        Click(cut, "Ajouter");
        // After adding, the counter reads one selected player.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), x => x.TextContent.Trim() == "Inscrire (1)"));

        // Back on the search view only one text field remains: the search box.
        var search = cut.FindComponents<MudTextField<string>>().Single().Find("input");
        search.Input("zzz");
        Assert.Contains("Aucun resultat. Vous pouvez saisir un joueur manuellement.", cut.Markup);
        search.Input("mar");
        // "mar" matches MARTIN and MARTINEZ but not BERNARD.
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll("tbody tr").Count));
        var rows = cut.FindAll("tbody tr");
        // After ticking MARTIN Paul the button still reads "Inscrire (1)", and the returned ids
        // register only MARTIN Paul, as checked below.
        rows.Single(x => x.TextContent.Contains("MARTIN Paul")).QuerySelector("input[type=checkbox]")!.Change(true);
        Click(cut, "Inscrire (1)");

        // dialog.Result completes when the dialog closes; its Data holds the chosen ids as a
        // List<Guid>.
        var result = await dialog.Result;
        var ids = Assert.IsType<List<Guid>>(result!.Data);
        // RegisterPlayersAsync returns the number of registrations it added.
        Assert.Equal(1, await ctx.Services.GetRequiredService<ITournamentService>().RegisterPlayersAsync(t.Id, ids));
        var names = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id))!.Registrations.Select(x => x.Player.FullName);
        Assert.Equal(["JOUEUR01 Test", "MARTIN Paul"], names.Order());
    }

    /// <summary>
    /// Checks the add-player dialog's checks: required names, a confirmation when no identifier is
    /// given, and a duplicate FIDE id.
    /// </summary>
    [Fact]
    public async Task Player_edit_dialog_checks_names_and_identifiers_before_adding_a_player()
    {
        await using var ctx = new ScreenTestContext();
        var repo = ctx.Services.GetRequiredService<IPlayerRepository>();
        // An existing player whose FIDE id is reused below.
        await repo.AddAsync(new Player { LastName = "Carlsen", FirstName = "Magnus", FideId = "1503014" });
        var (cut, dialog) = await ctx.ShowDialogAsync(new DialogParameters<PlayerEditDialog>());

        // With the form empty the dialog refuses and shows the required-names message.
        Click(cut, "Ajouter");
        Assert.Contains("Le nom et le prenom sont obligatoires.", cut.Markup);

        Type(cut, "Nom", "Dupont");
        Type(cut, "Prenom", "Jean");
        Click(cut, "Ajouter");
        Assert.Contains("Saisie manuelle sans identifiant", cut.Markup);
        Click(cut, "Annuler et rechercher");

        // The spaces around the id are trimmed before the duplicate lookup, as the message shows.
        Type(cut, "ID FIDE", " 1503014 ");
        Click(cut, "Ajouter");
        // The duplicate message gives the stored player's name in "LASTNAME Firstname" form.
        Assert.Contains("Un joueur avec le meme ID FIDE 1503014 existe deja : CARLSEN Magnus.", cut.Markup);
        // The refused attempt stored nothing.
        Assert.Single(await repo.GetAllAsync());

        Type(cut, "ID FIDE", "20600001");
        // Elo fields are nullable int numeric fields, found by label.
        cut.FindComponents<MudNumericField<int?>>().Single(f => f.Instance.Label == "Elo standard FIDE").Find("input").Change("1850");
        Click(cut, "Ajouter");

        // Data is true once the player has been saved.
        Assert.Equal(true, (await dialog.Result)!.Data);
        var saved = (await repo.GetAllAsync()).Single(p => p.LastName == "Dupont");
        // Name, FIDE id and Elo typed earlier survive the cancel and retry steps.
        Assert.Equal(("Jean", "20600001", 1850), (saved.FirstName, saved.FideId, saved.EloStandard));
    }

    /// <summary>
    /// Checks that editing a registered player saves the new club and Elo and copies the Elo into
    /// the registration of a tournament not yet started.
    /// </summary>
    [Fact]
    public async Task Player_edit_dialog_saves_changes_and_carries_the_new_elo_into_unstarted_tournaments()
    {
        await using var ctx = new ScreenTestContext();
        var t = await ctx.Db.CreateTournamentAsync(2);
        // The player with pairing number 1, passed to the dialog as the player to edit.
        var player = t.Registrations.Single(r => r.PairingNumber == 1).Player;
        var (cut, dialog) = await ctx.ShowDialogAsync(new DialogParameters<PlayerEditDialog> { { x => x.ExistingPlayer, player } });

        Type(cut, "Club", "Echiquier Nantais");
        cut.FindComponents<MudNumericField<int?>>().Single(f => f.Instance.Label == "Elo standard FIDE").Find("input").Change("2300");
        Click(cut, "Enregistrer");

        Assert.Equal(true, (await dialog.Result)!.Data);
        // The confirmation counts the unstarted tournaments whose registrations were updated: here
        // 1.
        Assert.Contains("Joueur modifie. Elo mis a jour dans 1 tournoi(s) non commence(s).", cut.Markup);
        var reread = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(t.Id))!.Registrations.Single(r => r.PairingNumber == 1);
        // Both the player's Elo and the registration's EloAtRegistration become 2300.
        Assert.Equal(("Echiquier Nantais", 2300, 2300), (reread.Player.Club, reread.Player.EloStandard, reread.EloAtRegistration));
    }

    /// <summary>
    /// Checks that the player page's FIDE refresh stores the three ratings returned for the
    /// player's FIDE id.
    /// </summary>
    [Fact]
    public async Task The_player_page_refreshes_the_rating_from_the_FIDE()
    {
        // The fixture's API options for this test, built with false as their flag.
        await using var ctx = WithStandIns(host.ApiOptions(false));
        var sophie = new Player { LastName = "BERNARD", FirstName = "Sophie", FideId = "600222", EloStandard = 2100 };
        await ctx.Db.Players.AddAsync(sophie);
        var providers = ctx.RenderProviders();
        var page = ctx.Render<FicheJoueur>(p => p.Add(x => x.Id, sophie.Id));
        // Retried for up to Wait because the page loads the player before the button appears.
        page.WaitForAssertion(() => Click(page, "Actualiser l'Elo FIDE"), Wait);

        // The confirmation is looked for in the provider host, where notices render.
        providers.WaitForAssertion(() => Assert.Contains("Elo mis à jour : 2205 (standard).", providers.Markup), Wait);
        var reread = (await ctx.Db.Players.GetByIdAsync(sophie.Id))!;
        // Rapid and blitz ratings are updated along with the standard one.
        Assert.Equal((2205, (int?)2150, (int?)2190), (reread.EloStandard, reread.EloRapid, reread.EloBlitz));
    }

    /// <summary>
    /// Checks that importing two players of an FFE club from the new-player dialog stores both with
    /// their national and FIDE ids.
    /// </summary>
    [Fact]
    public async Task A_club_imported_from_the_new_player_dialog_is_stored_in_the_player_base()
    {
        await using var ctx = WithStandIns(host.ApiOptions(false));
        var (cut, dialog) = await ctx.ShowDialogAsync(new DialogParameters<PlayerEditDialog>());
        Click(cut, "Rechercher");
        // Retried until the search view has opened; "marseill" is a partial club name.
        cut.WaitForAssertion(() => Type(cut, "Nom du club FFE", "marseill"), Wait);
        Click(cut, "Rechercher un club");
        // Retried until the club search has returned a "Charger" button.
        cut.WaitForAssertion(() => Click(cut, "Charger"), Wait);
        // The header checkbox selects every loaded player, so the import button then counts 2.
        cut.WaitForAssertion(() => cut.Find("thead input[type=checkbox]").Change(true), Wait);
        Click(cut, "Importer la selection (2)");

        // WaitAsync bounds the wait on the dialog result by Wait and throws TimeoutException past
        // it.
        Assert.Equal(true, (await dialog.Result.WaitAsync(Wait))!.Data);
        // Ordered by last name so the expected list has a fixed order.
        var stored = (await ctx.Db.Players.GetAllAsync()).OrderBy(p => p.LastName).Select(p => (p.FullName, p.NationalId, p.FideId));
        Assert.Equal([("GARCIA Hugo", "S55555", "600555"), ("MOREAU Camille", "R44444", "600444")], stored);
    }

    /// <summary>
    /// Checks that when the FFE API refuses the request, the search still returns results and a
    /// single notice explains the fallback.
    /// </summary>
    [Fact]
    public async Task A_refused_FFE_API_shows_the_fallback_notice_once()
    {
        await using var ctx = WithStandIns(host.ApiOptions(true, apiKey: null));   // l'API répond 401
        var (cut, _) = await ctx.ShowDialogAsync<PlayerSearchDialog>();
        Type(cut, "Nom du joueur (ou ID FIDE)", "Bernard");
        Click(cut, "Rechercher");

        // Results still appear, through the FFE site search.
        cut.WaitForAssertion(() => Assert.Contains("BERNARD", cut.Find("tbody").TextContent), Wait);
        // Assert.Single with a predicate fails if the notice shows zero times or more than once.
        var notice = Assert.Single(cut.FindAll(".mud-snackbar"), s => s.TextContent.Contains("API FFE indisponible"));
        // The notice carries the HTTP status returned by the API.
        Assert.Contains("401", notice.TextContent);
        Assert.Contains("recherche effectuée sur le site de la FFE", notice.TextContent);
    }
}
