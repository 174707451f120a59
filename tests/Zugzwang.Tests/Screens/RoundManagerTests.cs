using Bunit;
using Zugzwang.Domain.Enums;
using Zugzwang.SharedUI.Components;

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
}
