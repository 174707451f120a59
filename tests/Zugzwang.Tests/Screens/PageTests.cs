/*
 * Renders the app's host pages with bUnit on a ScreenTestContext and drives them the way a user
 * would. Each test seeds players through ctx.Db when it needs them, then calls RenderProviders so
 * MudBlazor dialogs and popovers have a host to render into. It renders a page and presses buttons
 * by their visible text through the shared Click helper. The tournament flows read the new
 * tournament id from the last segment of NavigationManager's URI, then query the repository to
 * confirm what the screens stored.
 */
using System.Reflection;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.SharedUI.Components;
using Zugzwang.SharedUI.Pages;

namespace Zugzwang.Tests.Screens;

/// <summary>Pages hôtes des écrans (étape 10), rendues avec les services réels sur une base temporaire.</summary>
public class PageTests
{
    /// <summary>
    /// Collects every routable component of the SharedUI assembly by its RouteAttribute templates,
    /// then checks that the sidebar links and the h4 heading of each routed page match the expected
    /// table.
    /// </summary>
    [Fact]
    public async Task Each_sidebar_link_opens_its_page()
    {
        await using var ctx = new ScreenTestContext();
        ctx.RenderProviders();
        // A component with several RouteAttributes adds one entry per template, and ToDictionary
        // throws if two components declare the same template.
        var pages = typeof(AppSidebar).Assembly.GetTypes()
            .SelectMany(t => t.GetCustomAttributes<RouteAttribute>().Select(r => (r.Template, Type: t)))
            .ToDictionary(p => p.Template, p => p.Type);
        // Expected h4 text for each sidebar route; its keys double as the expected link list.
        var headings = new Dictionary<string, string>
        {
            ["/"] = "Tournois", ["/joueurs"] = "Joueurs", ["/parametres"] = "Parametres",
            ["/administration/utilisateurs"] = "Gestion des utilisateurs",
        };

        // The null-forgiving operator assumes every anchor in the sidebar carries an href.
        var links = ctx.Render<AppSidebar>().FindAll("a").Select(a => a.GetAttribute("href")!).ToList();

        // Assert.Equal walks both sequences element by element, so the sidebar must list exactly
        // these four routes, in this order.
        Assert.Equal(headings.Keys, links);
        foreach (var link in links)
        {
            // The page type is only known at run time, so it is rendered through a RenderFragment
            // that opens the component by Type.
            var page = ctx.Render(b => { b.OpenComponent(0, pages[link]); b.CloseComponent(); });
            // Retried because pages load their data asynchronously and first render without their
            // heading text.
            page.WaitForAssertion(() => Assert.Equal(headings[link], page.Find("h4").TextContent.Trim()));
        }
    }

    /// <summary>
    /// Walks the main flow: create a tournament on the home page, register two seeded players
    /// through AddPlayerDialog on its page, then open the Rondes tab.
    /// </summary>
    [Fact]
    public async Task A_tournament_is_created_two_players_registered_and_its_rounds_open()
    {
        await using var ctx = new ScreenTestContext();
        await ctx.Db.Players.AddRangeAsync([
            new Player { LastName = "ALPHA", FirstName = "Anne", EloStandard = 1800, Club = "Lyon Échecs" },
            new Player { LastName = "BRAVO", FirstName = "Bruno", EloStandard = 1700, Club = "Lyon Échecs" }]);
        // The provider host is kept because dialogs render there and not inside the page's own
        // markup.
        var host = ctx.RenderProviders();

        // Page d'accueil : nouveau tournoi, puis ouverture de sa page.
        var home = ctx.Render<Accueil>();
        Click(home, "Nouveau tournoi");
        home.Find("input").Change("Open de Test");
        Click(home, "Créer le tournoi");
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // Waits for navigation to the tournament page, which happens after the asynchronous save.
        home.WaitForAssertion(() => Assert.Contains("/tournoi/", nav.Uri));
        // Takes everything after the last '/' of the URI as the tournament id, for example
        // ".../tournoi/{guid}".
        var id = Guid.Parse(nav.Uri[(nav.Uri.LastIndexOf('/') + 1)..]);
        Assert.Equal("Open de Test", (await ctx.Db.Tournaments.GetByIdAsync(id))?.Name);

        // Page du tournoi : inscription des deux joueurs par AddPlayerDialog.
        var page = ctx.Render<Tournoi>(p => p.Add(x => x.Id, id));
        page.WaitForAssertion(() => Assert.Equal("Open de Test", page.Find("h4").TextContent.Trim()));
        Click(page, "Inscrire des joueurs");
        // Retried until the dialog has opened; "Lyo" matches both seeded players through their
        // shared club.
        host.WaitForAssertion(() => host.Find(".mud-dialog input").Input("Lyo"));
        host.WaitForAssertion(() => Assert.Equal(2, host.FindAll(".mud-dialog tbody tr").Count));
        // Clicking a row selects its player, so the register button then reads "Inscrire (2)".
        foreach (var row in host.FindAll(".mud-dialog tbody tr")) row.Click();
        Click(host, "Inscrire (2)");
        // Reads the registrations synchronously with .Result because WaitForAssertion takes a
        // synchronous action.
        page.WaitForAssertion(() => Assert.Equal(2, ctx.Db.Tournaments.GetByIdWithAllDataAsync(id).Result!.Registrations.Count));
        page.WaitForAssertion(() => Assert.Contains("BRAVO Bruno", page.Markup));

        // Section des rondes : RoundManager s'affiche.
        page.FindAll(".mud-tab").First(t => t.TextContent.Trim() == "Rondes").Click();
        page.WaitForAssertion(() => page.FindComponent<RoundManager>());
    }

    /// <summary>
    /// Checks that the creation form stores the online-results flag, the requested bye score and a
    /// team Elo category, and that RoundManager then offers to load online proposals.
    /// </summary>
    [Fact]
    public async Task A_tournament_created_with_online_results_allowed_and_a_team_category_stores_them_and_shows_the_online_proposals()
    {
        await using var ctx = new ScreenTestContext();
        // Kept as an array so their ids, set when the players are added, can be passed to
        // RegisterPlayersAsync later.
        Player[] players = [new() { LastName = "ALPHA", FirstName = "Anne" }, new() { LastName = "BRAVO", FirstName = "Bruno" }];
        await ctx.Db.Players.AddRangeAsync(players);
        ctx.RenderProviders();

        var home = ctx.Render<Accueil>();
        Click(home, "Nouveau tournoi");
        home.Find("input").Change("Open en ligne");
        // Switches are found by label, and Single fails if no switch or more than one carries it.
        home.FindComponents<MudSwitch<bool>>().Single(s => s.Instance.Label == "Résultats proposés en ligne").Find("input").Change(true);
        // Chooses 0 in the only decimal select of the form, on the renderer's dispatcher; it is
        // stored as RequestedByeScore.
        await home.InvokeAsync(() => home.FindComponent<MudSelect<decimal>>().Instance.SelectOption(0m));
        // Tournoi par équipes : une catégorie Elo d'équipes, sans Elo max.
        home.FindComponents<MudSwitch<bool>>().Single(s => s.Instance.Label == "Tournoi par équipes").Find("input").Change(true);
        // Adds one empty team category row that the next two fields fill in.
        Click(home, "Ajouter une catégorie");
        home.FindComponents<MudTextField<string>>().Single(f => f.Instance.Label == "Nom").Find("input").Change("Régionale");
        home.FindComponents<MudNumericField<int>>().Single(f => f.Instance.Label == "Elo min").Find("input").Change("1500");
        Click(home, "Créer le tournoi");
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        home.WaitForAssertion(() => Assert.Contains("/tournoi/", nav.Uri));
        var id = Guid.Parse(nav.Uri[(nav.Uri.LastIndexOf('/') + 1)..]);
        var created = (await ctx.Db.Tournaments.GetByIdAsync(id))!;
        Assert.Equal((true, 0m), (created.AllowOnlineResultEntry, created.RequestedByeScore));
        // The Elo max field is left empty, so the stored range has a null upper bound.
        Assert.Equal([new EloCategoryRange("Régionale", 1500, null)], created.TeamEloCategories);

        // Registration and pairing go through the services so RoundManager has a round to show
        // without driving more screens.
        await ctx.Services.GetRequiredService<ITournamentService>().RegisterPlayersAsync(id, players.Select(p => p.Id).ToList());
        await ctx.Services.GetRequiredService<IRoundService>().GeneratePairingsAsync(id);
        var tournament = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(id))!;
        var rounds = ctx.Render<RoundManager>(p => p.Add(x => x.Tournament, tournament).Add(x => x.CanManage, true));
        // The test expects this button once online result entry is allowed on the tournament.
        Assert.Contains("Charger les propositions", rounds.Markup);
    }

    /// <summary>
    /// Checks that the players page lists stored players and filters them by a lowercase fragment
    /// of a last name.
    /// </summary>
    [Fact]
    public async Task The_players_page_finds_a_stored_player()
    {
        await using var ctx = new ScreenTestContext();
        await ctx.Db.Players.AddRangeAsync([
            new Player { LastName = "CARLSEN", FirstName = "Magnus", FideId = "1503014" },
            new Player { LastName = "DUPONT", FirstName = "Jean" }]);
        ctx.RenderProviders();

        var page = ctx.Render<Joueurs>();
        // Without a search term the list shows every stored player.
        page.WaitForAssertion(() => Assert.Contains("DUPONT Jean", page.Markup));
        // "carl" is typed in lowercase, so the filter must match regardless of case.
        page.Find("input").Input("carl");
        page.WaitForAssertion(() =>
        {
            Assert.Contains("CARLSEN Magnus", page.Markup);
            Assert.DoesNotContain("DUPONT Jean", page.Markup);
        });
    }

    /// <summary>
    /// Picks the first button whose trimmed text equals the label; First throws if none matches.
    /// </summary>
    private static void Click(IRenderedComponent<IComponent> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text).Click();
}
