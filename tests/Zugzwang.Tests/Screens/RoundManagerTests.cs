using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Sync;
using Zugzwang.SharedUI.Components;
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
        ctx.RenderProviders();
        var changed = false;
        var cut = ctx.Render<RoundManager>(p => p
            .Add(x => x.Tournament, tournament)
            .Add(x => x.CanManage, true)
            .Add(x => x.OnRoundChanged, () => changed = true));

        // Ronde 1 générée ; la page hôte relit alors le tournoi (Tournoi.Reload).
        cut.FindAll("button").First(b => b.TextContent.Trim().StartsWith("Ronde 1")).Click();
        cut.WaitForAssertion(() => Assert.True(changed));
        tournament = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!;
        var round = Assert.Single(tournament.Rounds);
        Assert.Equal(2, round.Games.Count);
        cut.Render(p => p.Add(x => x.Tournament, tournament));

        // Résultat saisi sur la carte de l'échiquier 1 : « 0-1 ».
        var card = cut.WaitForElement("#pairing-card-1");
        card.QuerySelectorAll("button").First(b => b.TextContent.Trim() == "0-1").Click();
        var game = round.Games.Single(g => g.Board == 1);
        cut.WaitForAssertion(() => Assert.Equal(GameResult.BlackWin,
            ctx.Db.Tournaments.GetByIdWithAllDataAsync(tournament.Id).Result!.Rounds[0].Games.Single(g => g.Id == game.Id).Result));
    }

    [Fact]
    public async Task Unpublishing_sets_it_unpublishable_online_and_the_automatic_publication_leaves_it_alone()
    {
        await using var host = await SyncTestHost.StartAsync();
        await using var ctx = new ScreenTestContext();
        var sync = new TursoSyncService(host.Get<SyncSettingsStore>(), host.Client, ctx.Db.Factory);
        ctx.Services.AddSingleton<ISyncService>(sync);
        var t = await ctx.Db.CreateTournamentAsync(2);
        Assert.True((await sync.SyncTournamentAsync(t.Id)).Success);
        async Task<object?> Online(string column) =>
            (await host.Client.QueryAsync($"SELECT \"{column}\" FROM \"Tournaments\" WHERE \"Id\" = ?", [t.Id]))[0][column];
        Assert.Equal(1L, await Online("IsPublishable"));

        ctx.RenderProviders();
        var cut = ctx.Render<RoundManager>(p => p.Add(x => x.Tournament, t).Add(x => x.CanManage, true));
        await cut.FindComponents<MudSwitch<bool>>().Single(s => s.Instance.Label == "ANNULER la publication").Find("input")
            .ChangeAsync(new ChangeEventArgs { Value = false });
        Assert.Equal(0L, await Online("IsPublishable"));

        // Renommé ensuite en local : le passage automatique n'envoie rien.
        t.Name = "Open renommé";
        await ctx.Db.Tournaments.UpdateAsync(t);
        using var publisher = new SessionAutoPublisher(sync, t.Id, ctx.Db.Tournaments) { IntervalMinutes = 0, Enabled = true };
        for (var i = 0; i < 100 && publisher.State is PeriodicTaskState.Idle or PeriodicTaskState.Running; i++)
            await Task.Delay(1000);
        Assert.Equal(PeriodicTaskState.Disabled, publisher.State);
        Assert.Equal("Open test", await Online("Name"));
    }
}
