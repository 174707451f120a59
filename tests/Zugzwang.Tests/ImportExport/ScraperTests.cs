using Microsoft.AspNetCore.Builder;
using Zugzwang.Infrastructure.Services.Scraping;
using Zugzwang.Stubs;
using Zugzwang.Stubs.Tournaments;

namespace Zugzwang.Tests.ImportExport;

public class ScraperTests
{
    /// <summary>
    /// The caller receives the running app and must dispose it.
    /// </summary>
    private static async Task<(WebApplication App, string Root)> StartStandInAsync(Action<WebApplication>? map = null)
    {
        var app = StubHost.Build(["--urls", "http://127.0.0.1:0"]);
        TournamentPagesStandIn.Map(app);
        map?.Invoke(app);
        await app.StartAsync();
        return (app, app.Urls.First());
    }

    [Fact]
    public async Task Ffe_scraper_reads_players_and_played_rounds_from_the_grid()
    {
        var (app, root) = await StartStandInAsync();
        await using var _ = app;
        var scraper = new FfeTournamentScraper(baseUrl: root + "/ffe-site/");
        var url = new Uri("https://www.echecs.asso.fr/FicheTournoi.aspx?Ref=61234");

        Assert.True(scraper.CanHandle(url));
        // Each scraper rejects the other site's URLs.
        Assert.False(scraper.CanHandle(new Uri("https://chess-results.com/tnr987654.aspx")));
        var s = await scraper.FetchAsync(url);

        Assert.Equal(("Open de Noël de Villeurbanne", "Villeurbanne", "61234", 5), (s.Name, s.City, s.ExternalId, s.TotalRounds));
        Assert.Equal((new DateOnly(2025, 12, 20), new DateOnly(2025, 12, 22)), (s.StartDate, s.EndDate!.Value));
        Assert.Equal(7, s.Players.Count);
        // Grille numérotée au classement : BERNARD 1er, GARCIA dernier (0 point).
        var bernard = s.Players.Single(p => p.LastName == "BERNARD");
        var garcia = s.Players.Single(p => p.LastName == "GARCIA" && p.FirstName == "Mateo");
        Assert.Equal((1, 7, 2310), (bernard.StartRank, garcia.StartRank, bernard.Elo!.Value));
        // Seven players give three games and one bye in each round read from the grid.
        Assert.Equal(3, s.Rounds.Count); // la ronde 4, sans résultat, n'est pas dans la grille
        Assert.All(s.Rounds, r => Assert.Equal((3, 1), (r.Games.Count, r.ByeStartRanks.Count)));
        // Results are read as single characters: '1' on this round-1 game and '+' on the round-2
        // game below.
        Assert.Contains(s.Rounds[0].Games, g => (g.WhiteStartRank, g.BlackStartRank, g.Result) == (1, 7, '1'));
        Assert.Contains(s.Rounds[1].Games, g => (g.WhiteStartRank, g.BlackStartRank, g.Result) == (3, 7, '+'));
    }

    [Fact]
    public async Task ChessResults_scraper_reads_the_page_and_its_trf_export()
    {
        // En-tête aux libellés répétés (deux « Date », deux vides) : le premier compte, le fichier TRF vient du stand-in.
        const string twice = "<table class=\"CRs1\"><tr><td>Date</td><td>2025/01/04</td></tr><tr><td>Date</td><td>2025/02/01</td></tr>"
            + "<tr><td></td><td>a</td></tr><tr><td></td><td>b</td></tr></table><a href=\"/chess-results/tnr987654.aspx?lan=1&amp;prt=7\">TRF</a>";
        var (app, root) = await StartStandInAsync(a => a.MapGet("/doubles/tnr1.aspx", () => twice));
        await using var _ = app;
        var doubled = await new ChessResultsTournamentScraper(baseUrl: root + "/doubles/").FetchAsync(new Uri("https://chess-results.com/tnr1.aspx"));
        // The start date is 2025/01/04 from the first "Date" row; the second row's 2025/02/01 is
        // ignored.
        Assert.Equal((new DateOnly(2025, 1, 4), 7), (doubled.StartDate, doubled.Players.Count));
        var scraper = new ChessResultsTournamentScraper(baseUrl: root + "/chess-results/");
        // A subdomain and extra query parameters do not stop the scraper from claiming the URL.
        var url = new Uri("https://s2.chess-results.com/tnr987654.aspx?lan=1&art=1");

        Assert.True(scraper.CanHandle(url));
        var s = await scraper.FetchAsync(url);

        Assert.Equal(("987654", "MARTIN Paul", 90, 30), (s.ExternalId, s.ChiefArbiter, s.TimeControlMinutes, s.TimeControlIncrement));
        Assert.Equal(7, s.Players.Count);
        Assert.Contains(s.Players, p => (p.LastName, p.FirstName, p.FideId, p.Title) == ("MOREAU", "Claire", "651002", Zugzwang.Domain.Enums.FideTitle.WIM));
        // The last round is read as not completed.
        Assert.Equal([true, true, true, false], s.Rounds.Select(r => r.IsCompleted));
        Assert.Contains(s.Rounds[1].Games, g => (g.WhiteStartRank, g.BlackStartRank, g.Result) == (7, 5, '+'));
        // In round 1, start rank 4 is the player with the bye.
        Assert.Equal([4], s.Rounds[0].ByeStartRanks);
        Assert.NotNull(s.TrfStream);
        await Assert.ThrowsAsync<HttpRequestException>(() => scraper.FetchAsync(new Uri("https://chess-results.com/tnr1.aspx")));
    }
}
