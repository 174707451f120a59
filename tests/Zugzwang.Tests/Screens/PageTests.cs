using System.Reflection;
using Bunit;
using Microsoft.AspNetCore.Components;
using Zugzwang.SharedUI.Components;

namespace Zugzwang.Tests.Screens;

/// <summary>Pages hôtes des écrans (étape 10), rendues avec les services réels sur une base temporaire.</summary>
public class PageTests
{
    [Fact]
    public async Task Each_sidebar_link_opens_its_page()
    {
        await using var ctx = new ScreenTestContext();
        ctx.RenderProviders();
        var pages = typeof(AppSidebar).Assembly.GetTypes()
            .SelectMany(t => t.GetCustomAttributes<RouteAttribute>().Select(r => (r.Template, Type: t)))
            .ToDictionary(p => p.Template, p => p.Type);
        var headings = new Dictionary<string, string>
        {
            ["/"] = "Tournois", ["/joueurs"] = "Joueurs", ["/parametres"] = "Parametres",
            ["/administration/utilisateurs"] = "Gestion des utilisateurs",
        };

        var links = ctx.Render<AppSidebar>().FindAll("a").Select(a => a.GetAttribute("href")!).ToList();

        Assert.Equal(headings.Keys, links);
        foreach (var link in links)
        {
            var page = ctx.Render(b => { b.OpenComponent(0, pages[link]); b.CloseComponent(); });
            page.WaitForAssertion(() => Assert.Equal(headings[link], page.Find("h4").TextContent.Trim()));
        }
    }
}
