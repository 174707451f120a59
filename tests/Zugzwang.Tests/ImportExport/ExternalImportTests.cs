using Microsoft.AspNetCore.Builder;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Infrastructure.Services.Scraping;
using Zugzwang.Stubs;
using Zugzwang.Stubs.Tournaments;
using Zugzwang.Tests.Tournaments;

namespace Zugzwang.Tests.ImportExport;

public class ExternalImportTests
{
    private const string ChessResultsUrl = "https://chess-results.com/tnr987654.aspx?lan=1";
    private const string FfeUrl = "https://www.echecs.asso.fr/FicheTournoi.aspx?Ref=61234";

    [Fact]
    public async Task Tournament_imported_from_the_sites_gives_its_players_and_rounds_and_refresh_restores_results()
    {
        // Port 0 lets the system choose a free port; the real address is read from app.Urls once
        // the host has started.
        var app = StubHost.Build(["--urls", "http://127.0.0.1:0"]);
        TournamentPagesStandIn.Map(app);
        await app.StartAsync();
        await using var _ = app;
        var root = app.Urls.First();
        using var db = new TestDatabase();
        var service = new ExternalTournamentImportService(
            [new FfeTournamentScraper(baseUrl: root + "/ffe-site/"), new ChessResultsTournamentScraper(baseUrl: root + "/chess-results/")],
            new TrfImportService(db.Tournaments, db.Players), db.Tournaments, db.Players);

        var ffe = await service.PreviewAsync(FfeUrl);
        // The database is still empty, so all 7 FFE players are new and no tournament exists yet;
        // 3 of the 5 planned rounds are completed.
        Assert.Equal(("ffe", 7, 7, 5, 3, (Guid?)null), (ffe.Source, ffe.PlayerCount, ffe.NewPlayers, ffe.TotalRounds, ffe.CompletedRounds, ffe.ExistingTournamentId));

        var id = await service.ImportAsync(ChessResultsUrl, "arbitre");
        var t = (await db.Tournaments.GetByIdWithAllDataAsync(id))!;
        Assert.Equal(("Open de Noël de Villeurbanne", true, "chess-results", "987654", TournamentType.Standard),
            (t.Name, t.IsExternal, t.ExternalSource, t.ExternalId, t.TournamentType));
        Assert.Equal(7, t.Registrations.Count);
        // Seven players give three games and one bye per round. The fourth round is stored as
        // paired, not completed.
        Assert.Equal([3, 3, 3, 3], t.Rounds.Select(r => r.Games.Count));
        Assert.Equal([RoundStatus.Completed, RoundStatus.Completed, RoundStatus.Completed, RoundStatus.Paired], t.Rounds.Select(r => r.Status));

        // L'import FFE retrouve les mêmes joueurs par leur nom ; l'aperçu voit ensuite le tournoi déjà importé.
        var ffeId = await service.ImportAsync(FfeUrl, "arbitre", typeOverride: TournamentType.Rapid);
        // The player count stays at 7, which shows the FFE import matched the players already
        // created by the chess-results import.
        Assert.Equal(7, (await db.Players.GetAllAsync()).Count);
        Assert.Equal(TournamentType.Rapid, (await db.Tournaments.GetByIdAsync(ffeId))!.TournamentType);
        // The preview now finds the tournament already imported from this URL and returns its id.
        Assert.Equal(id, (await service.PreviewAsync(ChessResultsUrl)).ExistingTournamentId);

        // Synchroniser : le résultat effacé localement revient du site ; la partie aux couleurs changées est remplacée.
        var game = t.Rounds.Single(r => r.RoundNumber == 2).Games.Single(g => g.Result == GameResult.WhiteWinsByForfeit);
        game.Result = GameResult.NotPlayed;
        var swapped = t.Rounds[0].Games[0];
        (swapped.WhiteRegistration, swapped.BlackRegistration, swapped.WhiteRegistrationId, swapped.BlackRegistrationId) =
            (swapped.BlackRegistration, swapped.WhiteRegistration, swapped.BlackRegistrationId, swapped.WhiteRegistrationId);
        await db.Tournaments.UpdateAsync(t);
        await service.RefreshAsync(id);
        t = (await db.Tournaments.GetByIdWithAllDataAsync(id))!;
        // The cleared result comes back on the same game id, so that game is updated in place. The
        // swapped game is replaced by a new one, and the totals stay at 4 rounds, 12 games and 7
        // registrations.
        Assert.Equal(GameResult.WhiteWinsByForfeit, t.Rounds[1].Games.Single(g => g.Id == game.Id).Result);
        Assert.Equal((4, 12, 7), (t.Rounds.Count, t.Rounds.Sum(r => r.Games.Count), t.Registrations.Count));
        Assert.DoesNotContain(t.Rounds[0].Games, g => g.Id == swapped.Id);
        Assert.NotNull(t.LastExternalSyncAt);

        // No scraper handles this URL, and a tournament created locally has no source to refresh
        // from; both cases raise NotSupportedException.
        await Assert.ThrowsAsync<NotSupportedException>(() => service.PreviewAsync("https://example.org/tournoi"));
        var local = await TrfTests.SmallTournamentAsync(db);
        await Assert.ThrowsAsync<NotSupportedException>(() => service.RefreshAsync(local.Id));
    }
}
