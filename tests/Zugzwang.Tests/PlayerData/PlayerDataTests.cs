/*
 * Integration tests for the FFE and FIDE player lookups, the routers that fall back from API to
 * site, unified search, Elo refresh, FFE resynchronisation and the FIDE cache kept in Turso. A
 * class fixture starts StubHost in the test process on a free port with a temporary Turso database
 * file. It also hands out option objects whose base URLs point at the host's /ffe-api, /ffe-site,
 * /fide-site and /fide-api routes. Every test in the class shares that host, so cache rows written
 * through it stay for later tests. Repository interfaces are filled by small fakes that record
 * calls and throw NotSupportedException on the other members.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Services;
using Zugzwang.Domain.Entities;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Stubs;
using Zugzwang.Stubs.Ffe;
using Zugzwang.Stubs.Fide;
using Zugzwang.Turso;

namespace Zugzwang.Tests.PlayerData;

/// <summary>Les stand-ins FFE et FIDE démarrés dans le processus, sur un port libre.</summary>
public sealed class PlayerDataStandIns : IAsyncLifetime
{
    public const string TursoToken = "jeton-test";
    /// <summary>
    /// A unique file name per fixture instance keeps separate runs from sharing a database;
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _tursoDb = Path.Combine(Path.GetTempPath(), $"zugzwang-fide-{Guid.NewGuid():N}.db");

    public WebApplication App { get; private set; } = null!;
    /// <summary>
    /// Port 0 lets the OS pick a free port, so the real address is only known after StartAsync.
    /// TrimEnd keeps the concatenated paths below from getting a double slash.
    /// </summary>
    public string Url => App.Urls.First().TrimEnd('/');

    public async Task InitializeAsync()
    {
        // Command-line style arguments set the listening address, the Turso token and the database
        // file path.
        App = StubHost.Build(new[] { "--urls", "http://127.0.0.1:0", $"--Turso:AuthToken={TursoToken}", $"--Turso:DatabasePath={_tursoDb}" });
        // Tant que StubHost.Build n'appelle pas ces Map, le test les appelle.
        var routes = ((IEndpointRouteBuilder)App).DataSources.SelectMany(d => d.Endpoints)
            .OfType<RouteEndpoint>().Select(e => e.RoutePattern.RawText ?? "").ToList();
        // Mapping only when no route with that prefix exists avoids registering the endpoints
        // twice; this must run before StartAsync.
        if (!routes.Any(r => r.StartsWith("/ffe-site"))) FfeStandIn.Map(App);
        if (!routes.Any(r => r.StartsWith("/fide-site"))) FideStandIn.Map(App);
        await App.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The host is disposed first, so the database file is no longer held open when it is
        // deleted.
        await App.DisposeAsync();
        File.Delete(_tursoDb);
    }

    /// <summary>
    /// A null apiKey is what makes the API answer 401 in the fallback test.
    /// </summary>
    public FfeApiOptions ApiOptions(bool enabled, string? apiKey = "cle-de-test") =>
        new() { Enabled = enabled, BaseUrl = Url + "/ffe-api/", ApiKey = apiKey };

    /// <summary>
    /// The router gets the API service and the site service, both on this host, plus the same
    /// options and notifier; the theory passes Enabled true for the API path and false for the site
    /// path.
    /// </summary>
    public FfeServiceRouter Ffe(FfeApiOptions options, FfeApiFallbackNotifier notifier) =>
        new(new FfeApiService(options), new FfeService(new FfeSiteOptions { BaseUrl = Url + "/ffe-site/" }), options, notifier);

    /// <summary>
    /// apiUrl lets a test point the API at a route that answers 404.
    /// </summary>
    public FideOptions Fide(string? apiUrl = null) =>
        new() { SiteUrl = Url + "/fide-site/", ApiUrl = apiUrl ?? Url + "/fide-api/" };
}

public class PlayerDataTests : IClassFixture<PlayerDataStandIns>
{
    private readonly PlayerDataStandIns _host;

    public PlayerDataTests(PlayerDataStandIns host) => _host = host;

    [Theory]
    [InlineData(true)]   // API officielle
    [InlineData(false)]  // site de la FFE
    public async Task Recherche_FFE_par_nom_licence_et_club_par_le_routeur(bool api)
    {
        // A new notifier per test keeps another test's warning from showing up here.
        var notifier = new FfeApiFallbackNotifier();
        var ffe = _host.Ffe(_host.ApiOptions(api), notifier);

        // The same assertions run for both theory rows, so the API and the site must return the
        // same fields for this player.
        var dupont = await ffe.SearchByNameAsync("dupont", "j");
        var jean = Assert.Single(dupont);
        Assert.Equal(("K12345", "DUPONT Jean", 1850, "F", 1800, "N"), (jean.FfeId, jean.FullName, jean.Elo, jean.EloType, jean.EloRapid, jean.EloRapidType));
        Assert.Equal(("SenM", "Echiquier Lyonnais", "601", "651234", "A"), (jean.Category, jean.Club, jean.ClubRef, jean.FideId, jean.LicenceType));
        // Without the first-name filter, the same surname matches two players.
        Assert.Equal(2, (await ffe.SearchByNameAsync("DUPONT")).Count);

        Assert.Equal("MARTIN Pierre", (await ffe.GetByFfeIdAsync("L11111"))!.FullName);
        Assert.Null(await ffe.GetByFfeIdAsync("Z00000"));
        // The unknown licence is dropped from the batch and the other two keep their order.
        Assert.Equal(new[] { "L11111", "R44444" }, (await ffe.GetPlayersByLicencesAsync(new[] { "L11111", "Z00000", "R44444" })).Select(p => p.FfeId));

        Assert.Equal(new[] { "R44444", "S55555" }, (await ffe.GetPlayersByClubAsync("1310")).Select(p => p.FfeId));
        var club = Assert.Single(await ffe.SearchClubsAsync("lyon"));
        Assert.Equal(new Zugzwang.Application.DTOs.FfeClubDto("601", "Echiquier Lyonnais", "Lyon", 3), club);

        // No fallback happened, so the notifier holds no warning.
        Assert.Null(notifier.ConsumeLastWarning());
    }

    [Fact]
    public async Task API_FFE_en_erreur_le_site_prend_le_relais_et_le_notifier_le_dit()
    {
        var notifier = new FfeApiFallbackNotifier();
        var noKey = _host.ApiOptions(true, apiKey: null);   // l'API répond 401

        // Enabled is true but the missing key makes the API fail; the router still returns the
        // site's answer.
        var found = await _host.Ffe(noKey, notifier).SearchByNameAsync("Bernard");

        Assert.Equal("N22222", Assert.Single(found).FfeId);
        Assert.Null(found[0].BirthYear);                      // le site ne donne pas l'année de naissance
        // The warning text carries the HTTP status.
        Assert.Contains("401", notifier.ConsumeLastWarning());

        // A failed health check is reported as Reachable false with an Error instead of an
        // exception.
        var down = await new FfeApiService(noKey).CheckHealthAsync();
        Assert.False(down.Reachable);
        Assert.NotNull(down.Error);
        var up = await new FfeApiService(_host.ApiOptions(true)).CheckHealthAsync();
        Assert.True(up.Reachable);
        Assert.Equal(new DateTimeOffset(2026, 11, 1, 6, 0, 0, TimeSpan.Zero), up.LastRefreshUtc);
    }

    [Fact]
    public async Task FIDE_recherche_fiche_et_historique_sur_le_site()
    {
        // The site service is used directly, without a router.
        var site = new FideService(_host.Fide());

        var found = Assert.Single(await site.SearchByNameAsync("carlsen magnus"));
        Assert.Equal(new Zugzwang.Application.DTOs.FidePlayerDto("1503014", "CARLSEN, Magnus", "NOR", "GM", 2830, 2820, 2880, 1990, "M"), found);

        var sophie = await site.GetByFideIdAsync("600222");
        Assert.Equal(new Zugzwang.Application.DTOs.FidePlayerDto("600222", "BERNARD, Sophie", "FRA", "WIM", 2205, 2150, 2190, 1988, "F"), sophie);
        Assert.Null((await site.GetByFideIdAsync("651234"))!.EloRapid);   // classement rapide national, pas FIDE
        // An ID absent from the site gives null.
        Assert.Null(await site.GetByFideIdAsync("999999"));

        var history = await site.GetRatingHistoryAsync("600222");
        // Standard points come back oldest first with their game counts; rapid has two points and
        // blitz one.
        Assert.Equal(new[] { (2026, 3, 2190, (int?)8), (2026, 6, 2205, 5) }, history.Standard.Select(p => (p.Year, p.Month, p.Rating, p.Games)));
        Assert.Equal(new[] { 2160, 2150 }, history.Rapid.Select(p => p.Rating));
        Assert.Equal(2190, Assert.Single(history.Blitz).Rating);
    }

    [Fact]
    public async Task FIDE_par_l_API_puis_repli_sur_le_site_quand_l_API_echoue()
    {
        var notifier = new FfeApiFallbackNotifier();
        var options = _host.ApiOptions(true);
        // The FIDE router takes the FFE API options (Enabled true) and the same notifier as the
        // FFE side.
        var fide = new FideServiceRouter(new FideApiService(_host.Fide()), new FideService(_host.Fide()), options, notifier);

        var viaApi = (await fide.GetByFideIdAsync("623539"))!;
        // The API answer carries no birth year.
        Assert.Equal(("VACHIER-LAGRAVE, Maxime", "GM", 2735, (int?)null), (viaApi.FullName, viaApi.Title, viaApi.EloStandard, viaApi.BirthYear));
        Assert.Null(notifier.ConsumeLastWarning());

        var broken = _host.Fide(apiUrl: _host.Url + "/absent/");   // l'API répond 404 sur la recherche
        // Only the API URL is broken; the site URL in the same options still works, so the site
        // serves the fallback.
        fide = new FideServiceRouter(new FideApiService(broken), new FideService(broken), options, notifier);
        Assert.Equal("205123", Assert.Single(await fide.SearchByNameAsync("Dupont Alain")).FideId);
        // The warning names FIDE, which tells it apart from FFE fallbacks on the same notifier.
        Assert.Contains("FIDE", notifier.ConsumeLastWarning());
    }

    [Fact]
    public async Task Recherche_unifiee_fusionne_le_joueur_present_a_la_FFE_et_a_la_FIDE()
    {
        var notifier = new FfeApiFallbackNotifier();
        // Unified search over the FFE router with the API enabled and the FIDE site service.
        var search = new PlayerSearchService(
            _host.Ffe(_host.ApiOptions(true), notifier),
            new FideService(_host.Fide()));

        var results = await search.SearchAsync("Dupont");

        // Expected order: the player found in both sources as one merged row tagged FFE+FIDE, then
        // an FFE-only row, then a FIDE-only row.
        Assert.Equal(new (string?, string?, string?)[] { ("K12345", "651234", "FFE+FIDE"), ("M54321", null, "FFE"), (null, "205123", "FIDE") },
            results.Select(r => (r.FfeId, r.FideId, r.Source)));
        var jean = results[0];
        // The merged row has Category "Sen", not the raw FFE "SenM", and no NationalRating, while
        // the FFE-only row below has one.
        Assert.Equal(("DUPONT", "Jean", 1850, (int?)null, 1990, "M", "Sen"),
            (jean.LastName, jean.FirstName, jean.EloStandard, jean.NationalRating, jean.BirthYear, jean.Gender, jean.Category));
        Assert.Equal((1420, (int?)null, "U14", "F"), (results[1].NationalRating, results[1].EloStandard, results[1].Category, results[1].Gender));
        Assert.Equal(("DUPONT", "Alain", "BEL"), (results[2].LastName, results[2].FirstName, results[2].Federation));
    }

    [Fact]
    public async Task Rafraichir_l_Elo_d_un_joueur_enregistre_et_completer_les_annees_de_naissance()
    {
        var fideSite = new FideService(_host.Fide());
        // The stored ratings differ from the site's, so a refresh has to change them.
        var sophie = new Player { LastName = "Bernard", FirstName = "Sophie", FideId = "600222", EloStandard = 2100, EloRapid = 2000 };
        var alain = new Player { LastName = "Dupont", FirstName = "Alain", FideId = "205123", BirthDate = new DateOnly(1980, 5, 2) };
        var inconnu = new Player { LastName = "Inconnu", FirstName = "Paul", FideId = "999999" };
        var sansFide = new Player { LastName = "Petit", FirstName = "Léa" };
        // The fake records saved players and registration refreshes; its GetAllAsync supplies the
        // players for the backfill.
        var repo = new FakePlayers(sophie, alain, inconnu, sansFide);
        // The same site service fills both service parameters.
        var refresh = new PlayerEloRefreshService(repo, fideSite, fideSite);

        // A successful refresh sets all three ratings, saves the player once and refreshes their
        // unpaired registrations.
        Assert.True(await refresh.RefreshAsync(sophie));
        Assert.Equal((2205, (int?)2150, (int?)2190), (sophie.EloStandard, sophie.EloRapid, sophie.EloBlitz));
        Assert.Equal(new[] { sophie.Id }, repo.Updated);
        Assert.Equal(new[] { sophie.Id }, repo.RegistrationsRefreshed);
        // An unknown FIDE ID and a missing FIDE ID both return false.
        Assert.False(await refresh.RefreshAsync(inconnu));
        Assert.False(await refresh.RefreshAsync(sansFide));

        var progress = new List<Zugzwang.Application.Interfaces.BirthDateBackfillProgress>();
        // SyncProgress reports synchronously, so the list is complete when the await returns.
        var result = await refresh.BackfillMissingBirthDatesAsync(new SyncProgress<Zugzwang.Application.Interfaces.BirthDateBackfillProgress>(progress.Add));

        // Two players have a FIDE ID and no birth date, matching the 2 processed in the last
        // progress report; the player whose date is already known is skipped.
        Assert.Equal(new Zugzwang.Application.Interfaces.BirthDateBackfillResult(2, 1, 1), result);
        // A birth year alone becomes the first day of that year with BirthDateIsYearOnly set.
        Assert.Equal((new DateOnly(1988, 1, 1), true), (sophie.BirthDate, sophie.BirthDateIsYearOnly));
        Assert.Equal(new DateOnly(1980, 5, 2), alain.BirthDate);   // déjà connue : pas relue
        Assert.Equal(2, progress.Last().Processed);
    }

    [Fact]
    public async Task Resynchronisation_FFE_des_joueurs_d_un_tournoi()
    {
        var jean = new Player { LastName = "DUPONT", FirstName = "Jean" };                    // trouvé par nom
        var sophie = new Player { LastName = "BERNARD", FirstName = "Sophie", NationalId = "N22222" }; // par licence, année via la FIDE
        var lea = new Player { LastName = "PETIT", FirstName = "Léa", NationalId = "T66666", BirthDate = new DateOnly(2015, 3, 4) };
        var fantome = new Player { LastName = "FANTOME", FirstName = "Paul" };
        var players = new FakePlayers(jean, sophie, lea, fantome);
        var tournament = new Tournament();
        // Registrations hold the same Player objects as the fake repository, so changes made by
        // the sync show through the locals.
        tournament.Registrations.AddRange(new[] { jean, sophie, lea, fantome }.Select(p => new TournamentRegistration { PlayerId = p.Id, Player = p }));
        var notifier = new FfeApiFallbackNotifier();
        // The FFE router has the API disabled, so its lookups go to the site.
        var sync = new PlayerFfeSyncService(players, new FakeTournaments(tournament),
            _host.Ffe(_host.ApiOptions(false), notifier), new FideService(_host.Fide()));

        // Three candidates: of the four players, only lea already has both a licence and a birth
        // date.
        Assert.Equal(3, await sync.CountTournamentCandidatesAsync(tournament.Id));
        // Counting over all players gives the same three here.
        Assert.Equal(3, await sync.CountCandidatesAsync());
        var result = await sync.ResyncTournamentAsync(tournament.Id);

        // The checks below show what the counts stand for: the name match gained licence, FIDE ID
        // and birth date, the licence match gained FIDE ID and birth date, and the unmatched
        // player keeps no licence.
        Assert.Equal(new Zugzwang.Application.Interfaces.PlayerFfeSyncResult(3, 2, 2, 1, 5), result);
        Assert.Equal(("K12345", "651234", new DateOnly(1990, 1, 1)), (jean.NationalId, jean.FideId, jean.BirthDate));
        Assert.Equal(("600222", new DateOnly(1988, 1, 1)), (sophie.FideId, sophie.BirthDate));
        Assert.Null(fantome.NationalId);
    }

    [Fact]
    public async Task Cache_FIDE_dans_Turso_lecture_et_rafraichissement_des_fiches_anciennes()
    {
        // Client on the shared host with the fixture token; the schema is created before the cache
        // uses it.
        var turso = new TursoHttpClient(_host.Url, PlayerDataStandIns.TursoToken);
        await TursoSchemaInitializer.InitializeAsync(turso);
        var cache = new FideEnrichmentService(new FideService(_host.Fide()), turso);

        // The first reads come from the site and fill the cache: one ID lookup plus a two-result
        // search leave three cached players.
        Assert.Equal("FM", (await cache.GetByFideIdAsync("600111"))!.Title);
        Assert.Equal(2, (await cache.SearchByNameAsync("dupont")).Count);
        Assert.Equal(3, await cache.GetCachedPlayerCountAsync());

        // Une fiche récente est lue dans la table ; une fiche ancienne est relue sur le site.
        await turso.ExecuteAsync(@"UPDATE ""FideCache"" SET ""FullName"" = 'EN CACHE' WHERE ""FideId"" = '600111'");
        // The edited name comes back, so a recent row is served from the table and not fetched
        // again.
        Assert.Equal("EN CACHE", (await cache.GetByFideIdAsync("600111"))!.FullName);
        await turso.ExecuteAsync(@"UPDATE ""FideCache"" SET ""FetchedAt"" = '2020-01-01T00:00:00Z'");
        // After every FetchedAt is moved back, all three rows count as stale.
        Assert.Equal(3, await cache.GetStalePlayerCountAsync());
        // batchSize caps one run: 2 of the 3 rows are refreshed and 1 stays stale.
        Assert.Equal(2, await cache.RefreshStalePlayersAsync(batchSize: 2));
        Assert.Equal(1, await cache.GetStalePlayerCountAsync());
        // Whether refreshed in the batch or refetched because it was stale, the row now holds the
        // site's data instead of the edited name.
        var martin = (await cache.GetByFideIdAsync("600111"))!;
        Assert.Equal(("MARTIN, Pierre", 1975, "M"), (martin.FullName, martin.BirthYear, martin.Gender));
    }

    /// <summary>Progress qui rapporte tout de suite (Progress&lt;T&gt; passe par le contexte de synchronisation).</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// GetAllAsync returns a new list over the same Player objects each time, so changes made by
    /// the services show in the test's locals.
    /// </summary>
    private sealed class FakePlayers(params Player[] players) : IPlayerRepository
    {
        public List<Guid> Updated { get; } = new();
        public List<Guid> RegistrationsRefreshed { get; } = new();
        public Task<List<Player>> GetAllAsync(CancellationToken ct = default) => Task.FromResult(players.ToList());
        public Task UpdateAsync(Player player, CancellationToken ct = default) { Updated.Add(player.Id); return Task.CompletedTask; }
        public Task<int> RefreshUnpairedRegistrationsEloAsync(Guid playerId, CancellationToken ct = default)
        {
            // Always reports one refreshed registration.
            RegistrationsRefreshed.Add(playerId);
            return Task.FromResult(1);
        }
        /// <summary>
        /// The remaining members throw, so any call a test does not expect makes it fail.
        /// </summary>
        public Task<Player?> GetByIdAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<List<Player>> SearchAsync(string query, CancellationToken ct = default) => throw new NotSupportedException();
        public Task AddAsync(Player player, CancellationToken ct = default) => throw new NotSupportedException();
        public Task AddRangeAsync(IEnumerable<Player> players, CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<Player?> FindDuplicateAsync(string? fideId, string? nationalId, Guid? excludePlayerId = null, CancellationToken ct = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// Holds a single tournament; GetByIdWithAllDataAsync returns it only for its own Id and null
    /// otherwise.
    /// </summary>
    private sealed class FakeTournaments(Tournament tournament) : ITournamentRepository
    {
        public Task<List<Tournament>> GetAllAsync(CancellationToken ct = default) => Task.FromResult(new List<Tournament> { tournament });
        public Task<Tournament?> GetByIdWithAllDataAsync(Guid id, CancellationToken ct = default) => Task.FromResult(id == tournament.Id ? tournament : null);
        public Task<Tournament?> GetByIdAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task AddAsync(Tournament t, CancellationToken ct = default) => throw new NotSupportedException();
        public Task UpdateAsync(Tournament t, CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task MarkForCloudRemovalAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task CancelCloudRemovalAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<List<Guid>> GetPendingCloudRemovalsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteRegistrationAsync(Guid id, CancellationToken ct = default) => throw new NotSupportedException();
        public Task DeleteGamesAsync(List<Guid> ids, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
