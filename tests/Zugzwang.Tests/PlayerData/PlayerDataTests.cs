using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Zugzwang.Application.Services;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Stubs;
using Zugzwang.Stubs.Ffe;
using Zugzwang.Stubs.Fide;

namespace Zugzwang.Tests.PlayerData;

/// <summary>Les stand-ins FFE et FIDE démarrés dans le processus, sur un port libre.</summary>
public sealed class PlayerDataStandIns : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public string Url => App.Urls.First().TrimEnd('/');

    public async Task InitializeAsync()
    {
        App = StubHost.Build(new[] { "--urls", "http://127.0.0.1:0" });
        // Tant que StubHost.Build n'appelle pas ces Map, le test les appelle.
        var routes = ((IEndpointRouteBuilder)App).DataSources.SelectMany(d => d.Endpoints)
            .OfType<RouteEndpoint>().Select(e => e.RoutePattern.RawText ?? "").ToList();
        if (!routes.Any(r => r.StartsWith("/ffe-site"))) FfeStandIn.Map(App);
        if (!routes.Any(r => r.StartsWith("/fide-site"))) FideStandIn.Map(App);
        await App.StartAsync();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    public FfeApiOptions ApiOptions(bool enabled, string? apiKey = "cle-de-test") =>
        new() { Enabled = enabled, BaseUrl = Url + "/ffe-api/", ApiKey = apiKey };

    public FfeServiceRouter Ffe(FfeApiOptions options, FfeApiFallbackNotifier notifier) =>
        new(new FfeApiService(options), new FfeService(new FfeSiteOptions { BaseUrl = Url + "/ffe-site/" }), options, notifier);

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
        var notifier = new FfeApiFallbackNotifier();
        var ffe = _host.Ffe(_host.ApiOptions(api), notifier);

        var dupont = await ffe.SearchByNameAsync("dupont", "j");
        var jean = Assert.Single(dupont);
        Assert.Equal(("K12345", "DUPONT Jean", 1850, "F", 1800, "N"), (jean.FfeId, jean.FullName, jean.Elo, jean.EloType, jean.EloRapid, jean.EloRapidType));
        Assert.Equal(("SenM", "Echiquier Lyonnais", "601", "651234", "A"), (jean.Category, jean.Club, jean.ClubRef, jean.FideId, jean.LicenceType));
        Assert.Equal(2, (await ffe.SearchByNameAsync("DUPONT")).Count);

        Assert.Equal("MARTIN Pierre", (await ffe.GetByFfeIdAsync("L11111"))!.FullName);
        Assert.Null(await ffe.GetByFfeIdAsync("Z00000"));
        Assert.Equal(new[] { "L11111", "R44444" }, (await ffe.GetPlayersByLicencesAsync(new[] { "L11111", "Z00000", "R44444" })).Select(p => p.FfeId));

        Assert.Equal(new[] { "R44444", "S55555" }, (await ffe.GetPlayersByClubAsync("1310")).Select(p => p.FfeId));
        var club = Assert.Single(await ffe.SearchClubsAsync("lyon"));
        Assert.Equal(new Zugzwang.Application.DTOs.FfeClubDto("601", "Echiquier Lyonnais", "Lyon", 3), club);

        Assert.Null(notifier.ConsumeLastWarning());
    }

    [Fact]
    public async Task API_FFE_en_erreur_le_site_prend_le_relais_et_le_notifier_le_dit()
    {
        var notifier = new FfeApiFallbackNotifier();
        var noKey = _host.ApiOptions(true, apiKey: null);   // l'API répond 401

        var found = await _host.Ffe(noKey, notifier).SearchByNameAsync("Bernard");

        Assert.Equal("N22222", Assert.Single(found).FfeId);
        Assert.Null(found[0].BirthYear);                      // le site ne donne pas l'année de naissance
        Assert.Contains("401", notifier.ConsumeLastWarning());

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
        var site = new FideService(_host.Fide());

        var found = Assert.Single(await site.SearchByNameAsync("carlsen magnus"));
        Assert.Equal(new Zugzwang.Application.DTOs.FidePlayerDto("1503014", "CARLSEN, Magnus", "NOR", "GM", 2830, 2820, 2880, 1990, "M"), found);

        var sophie = await site.GetByFideIdAsync("600222");
        Assert.Equal(new Zugzwang.Application.DTOs.FidePlayerDto("600222", "BERNARD, Sophie", "FRA", "WIM", 2205, 2150, 2190, 1988, "F"), sophie);
        Assert.Null((await site.GetByFideIdAsync("651234"))!.EloRapid);   // classement rapide national, pas FIDE
        Assert.Null(await site.GetByFideIdAsync("999999"));

        var history = await site.GetRatingHistoryAsync("600222");
        Assert.Equal(new[] { (2026, 3, 2190, (int?)8), (2026, 6, 2205, 5) }, history.Standard.Select(p => (p.Year, p.Month, p.Rating, p.Games)));
        Assert.Equal(new[] { 2160, 2150 }, history.Rapid.Select(p => p.Rating));
        Assert.Equal(2190, Assert.Single(history.Blitz).Rating);
    }

    [Fact]
    public async Task FIDE_par_l_API_puis_repli_sur_le_site_quand_l_API_echoue()
    {
        var notifier = new FfeApiFallbackNotifier();
        var options = _host.ApiOptions(true);
        var fide = new FideServiceRouter(new FideApiService(_host.Fide()), new FideService(_host.Fide()), options, notifier);

        var viaApi = (await fide.GetByFideIdAsync("623539"))!;
        Assert.Equal(("VACHIER-LAGRAVE, Maxime", "GM", 2735, (int?)null), (viaApi.FullName, viaApi.Title, viaApi.EloStandard, viaApi.BirthYear));
        Assert.Null(notifier.ConsumeLastWarning());

        var broken = _host.Fide(apiUrl: _host.Url + "/absent/");   // l'API répond 404 sur la recherche
        fide = new FideServiceRouter(new FideApiService(broken), new FideService(broken), options, notifier);
        Assert.Equal("205123", Assert.Single(await fide.SearchByNameAsync("Dupont Alain")).FideId);
        Assert.Contains("FIDE", notifier.ConsumeLastWarning());
    }

    [Fact]
    public async Task Recherche_unifiee_fusionne_le_joueur_present_a_la_FFE_et_a_la_FIDE()
    {
        var notifier = new FfeApiFallbackNotifier();
        var search = new PlayerSearchService(
            _host.Ffe(_host.ApiOptions(true), notifier),
            new FideService(_host.Fide()));

        var results = await search.SearchAsync("Dupont");

        Assert.Equal(new (string?, string?, string?)[] { ("K12345", "651234", "FFE+FIDE"), ("M54321", null, "FFE"), (null, "205123", "FIDE") },
            results.Select(r => (r.FfeId, r.FideId, r.Source)));
        var jean = results[0];
        Assert.Equal(("DUPONT", "Jean", 1850, (int?)null, 1990, "M", "Sen"),
            (jean.LastName, jean.FirstName, jean.EloStandard, jean.NationalRating, jean.BirthYear, jean.Gender, jean.Category));
        Assert.Equal((1420, (int?)null, "U14", "F"), (results[1].NationalRating, results[1].EloStandard, results[1].Category, results[1].Gender));
        Assert.Equal(("DUPONT", "Alain", "BEL"), (results[2].LastName, results[2].FirstName, results[2].Federation));
    }
}
