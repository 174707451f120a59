/*
 * Drives the round service through whole round lifecycles on a temporary database. The tests cover
 * Swiss pairing round after round, full Berger round-robin schedules, requested byes, result entry
 * and round closing, deletion of open rounds, and manual pairings. Each test pairs a round,
 * records results through the service and closes it. It then rereads the tournament to check what
 * was persisted, not the objects the service returned. Shared helpers close a round in one call
 * and reduce games to unordered pairs of registrations, so rematches are detected whatever the
 * colours.
 */
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;

namespace Zugzwang.Tests.Tournaments;

public class RoundServiceTests
{
    /// <summary>
    /// Every game gets the same result, a White win by default, so after a first round the Whites
    /// are exactly the winners. Any failed call fails the test at once.
    /// </summary>
    internal static async Task PlayAndCloseAsync(RoundService rounds, Round round, GameResult result = GameResult.WhiteWin)
    {
        foreach (var game in round.Games)
            Assert.True((await rounds.RecordResultAsync(game.Id, result)).Success);
        Assert.True((await rounds.CompleteRoundAsync(round.Id)).Success);
    }

    /// <summary>
    /// Orders the two ids so that a game and its colour-reversed rematch produce the same key.
    /// </summary>
    internal static (Guid, Guid) Key(Guid a, Guid b) => a.CompareTo(b) < 0 ? (a, b) : (b, a);

    /// <summary>
    /// Collects the set of unordered pairs that met in the given rounds.
    /// </summary>
    private static HashSet<(Guid, Guid)> Meetings(IEnumerable<Round> rounds) => rounds.SelectMany(r => r.Games)
        .Select(g => Key(g.WhiteRegistrationId, g.BlackRegistrationId)).ToHashSet();

    [Fact]
    public async Task Swiss_round_two_follows_round_one_results_without_rematch()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(6);
        var rounds = new RoundService(db.Factory);

        var first = await rounds.GeneratePairingsAsync(tournament.Id);
        Assert.True(first.Success);
        // Six players pair into three games with nobody left over.
        Assert.Equal(3, first.Round!.Games.Count);
        Assert.Empty(first.UnpairedPlayerNames);

        // A new round cannot be paired while the previous one is still open.
        var early = await rounds.GeneratePairingsAsync(tournament.Id);
        Assert.Equal(["La ronde 1 n'est pas terminée."], early.Errors);

        await PlayAndCloseAsync(rounds, first.Round);
        var second = await rounds.GeneratePairingsAsync(tournament.Id);
        Assert.Equal(2, second.Round!.RoundNumber);

        var reread = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!;
        // No pair from round one appears again in round two.
        Assert.Empty(Meetings(reread.Rounds.Take(1)).Intersect(Meetings(reread.Rounds.Skip(1))));
        // Les gagnants de la ronde 1 (les Blancs) se rencontrent entre eux.
        var winners = first.Round.Games.Select(g => g.WhiteRegistrationId).ToHashSet();
        Assert.Contains(reread.Rounds[1].Games, g => winners.Contains(g.WhiteRegistrationId) && winners.Contains(g.BlackRegistrationId));
        Assert.Equal(RoundStatus.Completed, reread.Rounds[0].Status);
        Assert.Equal(RoundStatus.Paired, reread.Rounds[1].Status);
    }

    [Fact]
    public async Task Swiss_stops_after_the_last_round()
    {
        using var db = new TestDatabase();
        // Only one round is planned, so once it is closed there is nothing left to pair.
        var tournament = await db.CreateTournamentAsync(4, t => t.TotalRounds = 1);
        var rounds = new RoundService(db.Factory);
        await PlayAndCloseAsync(rounds, (await rounds.GeneratePairingsAsync(tournament.Id)).Round!);

        // Running out of rounds is not an error: the call succeeds, returns no round, and adds a
        // warning.
        var after = await rounds.GeneratePairingsAsync(tournament.Id);
        Assert.True(after.Success);
        Assert.Null(after.Round);
        Assert.Equal(["Toutes les rondes ont été jouées."], after.Warnings);
        // An unknown tournament id makes the call fail.
        Assert.False((await rounds.GeneratePairingsAsync(Guid.NewGuid())).Success);
    }

    [Fact]
    public async Task Round_robin_generates_every_round_from_the_Berger_tables()
    {
        using var db = new TestDatabase();
        // Five players: with an odd count, each round leaves one player out.
        var tournament = await db.CreateTournamentAsync(5, t => t.IsRoundRobin = true);
        var rounds = new RoundService(db.Factory);

        // One call pairs the whole schedule but returns only the first round.
        var result = await rounds.GeneratePairingsAsync(tournament.Id);
        Assert.Equal(1, result.Round!.RoundNumber);

        var reread = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!;
        Assert.Equal(5, reread.TotalRounds);
        Assert.Equal([1, 2, 3, 4, 5], reread.Rounds.Select(r => r.RoundNumber));
        // Ten is the number of distinct pairs among five players, so every pair meets once over
        // the five rounds.
        Assert.Equal(10, Meetings(reread.Rounds).Count);
        // The sorted bye ids equal the sorted registration ids, so each player has the bye exactly
        // once.
        Assert.Equal(reread.Registrations.Select(r => r.Id).Order(), reread.Rounds.Select(r => r.ByeRegistrationId!.Value).Order());

        var again = await rounds.GeneratePairingsAsync(tournament.Id);
        Assert.Null(again.Round);
        Assert.Equal(["Toutes les rondes sont déjà appariées."], again.Warnings);

        // Supprimer une ronde emporte les suivantes ; les regénérer redonne les mêmes tables.
        Assert.True((await rounds.DeleteCurrentRoundAsync(reread.Rounds[3].Id)).Success);
        await rounds.GeneratePairingsAsync(tournament.Id);
        var regenerated = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!;
        Assert.True(Meetings(reread.Rounds.Skip(3)).SetEquals(Meetings(regenerated.Rounds.Skip(3))));
    }

    [Fact]
    public async Task Requested_bye_keeps_the_player_out_of_the_round()
    {
        using var db = new TestDatabase();
        // A requested bye is scored 0.5 in this tournament.
        var tournament = await db.CreateTournamentAsync(5, t => t.RequestedByeScore = 0.5m);
        var rounds = new RoundService(db.Factory);
        var absent = tournament.Registrations[0].Id;
        var changedMind = tournament.Registrations[1].Id;

        Assert.True((await rounds.RequestByeAsync(absent, 1)).Success);
        // The second player requests a bye and then cancels it, so only the first player stays
        // out.
        Assert.True((await rounds.RequestByeAsync(changedMind, 1)).Success);
        Assert.True((await rounds.CancelByeAsync(changedMind, 1)).Success);
        var round = (await rounds.GeneratePairingsAsync(tournament.Id)).Round!;

        // Four players remain, and they pair into two games with no pairing bye.
        Assert.Equal(2, round.Games.Count);
        Assert.Null(round.ByeRegistrationId);
        Assert.DoesNotContain(round.Games, g => g.WhiteRegistrationId == absent || g.BlackRegistrationId == absent);
        // Bye requests are refused once the round is paired.
        Assert.Equal(["La ronde 1 est déjà appariée."], (await rounds.RequestByeAsync(changedMind, 1)).Errors);
        Assert.Equal(["Inscription introuvable."], (await rounds.RequestByeAsync(Guid.NewGuid(), 2)).Errors);
    }

    [Fact]
    public async Task Round_closes_only_when_every_game_has_a_result_and_can_then_be_corrected()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(4);
        var rounds = new RoundService(db.Factory);
        var round = (await rounds.GeneratePairingsAsync(tournament.Id)).Round!;

        // Only one of the two games has a result, so closing the round reports the other game as
        // missing.
        await rounds.RecordResultAsync(round.Games[0].Id, GameResult.Draw);
        Assert.Equal(["Ronde 1 : 1 partie(s) sans résultat."], (await rounds.CompleteRoundAsync(round.Id)).Errors);

        // A forfeit counts as a result, which lets the round close.
        await rounds.RecordResultAsync(round.Games[1].Id, GameResult.BlackWinsByForfeit);
        Assert.True((await rounds.CompleteRoundAsync(round.Id)).Success);
        // A result can still be changed after the round is closed, and the round stays completed.
        Assert.True((await rounds.RecordResultAsync(round.Games[0].Id, GameResult.WhiteWin)).Success);
        Assert.False((await rounds.RecordResultAsync(Guid.NewGuid(), GameResult.WhiteWin)).Success);

        var reread = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!.Rounds.Single();
        Assert.Equal(RoundStatus.Completed, reread.Status);
        Assert.Equal([GameResult.WhiteWin, GameResult.BlackWinsByForfeit], reread.Games.Select(g => g.Result));
    }

    [Fact]
    public async Task Deleting_pairings_removes_the_open_round_but_never_a_closed_one()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(4);
        var rounds = new RoundService(db.Factory);
        var first = (await rounds.GeneratePairingsAsync(tournament.Id)).Round!;
        await PlayAndCloseAsync(rounds, first);
        var second = (await rounds.GeneratePairingsAsync(tournament.Id)).Round!;

        // The completed first round cannot be deleted, while the open second round can.
        Assert.Equal(["Une ronde terminée ne peut pas être supprimée."], (await rounds.DeleteCurrentRoundAsync(first.Id)).Errors);
        Assert.True((await rounds.DeleteCurrentRoundAsync(second.Id)).Success);

        var reread = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!;
        Assert.Equal([1], reread.Rounds.Select(r => r.RoundNumber));
        // With round two gone, the next pairing is numbered 2 again.
        Assert.Equal(2, (await rounds.GeneratePairingsAsync(tournament.Id)).Round!.RoundNumber);
    }

    [Fact]
    public async Task Manual_pairing_replaces_the_games_after_validation()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(5);
        var rounds = new RoundService(db.Factory);
        var first = (await rounds.GeneratePairingsAsync(tournament.Id)).Round!;
        await PlayAndCloseAsync(rounds, first);
        var second = (await rounds.GeneratePairingsAsync(tournament.Id)).Round!;
        var r = tournament.Registrations.Select(x => x.Id).ToList();
        // The first game of round one; it is replayed below with the colours reversed.
        var rematch = first.Games[0];

        // The first registration appears at two tables. The error names it by the last and first
        // name the test database gives it.
        var twice = await rounds.SaveManualPairingAsync(second.Id, [new ManualPair(r[0], r[1]), new ManualPair(r[0], r[2])], null);
        Assert.False(twice.Success);
        Assert.Contains("JOUEUR01 Test apparait dans plusieurs tables.", twice.Errors);
        // Round one is already completed, so even an empty pairing is refused for it.
        Assert.False((await rounds.SaveManualPairingAsync(first.Id, [], null)).Success);

        // Three players remain outside that game. Round one put four of the five players into two
        // games, so at most one pair among these three has met. The search therefore always finds
        // an unplayed pair, and the third player takes the bye.
        var others = r.Except([rematch.WhiteRegistrationId, rematch.BlackRegistrationId]).ToList();
        var played = Meetings([first]);
        var (a, b) = others.SelectMany(x => others, (x, y) => (x, y)).First(p => p.x != p.y && !played.Contains(Key(p.x, p.y)));
        var bye = others.Single(x => x != a && x != b);
        var saved = await rounds.SaveManualPairingAsync(second.Id,
            [new ManualPair(rematch.BlackRegistrationId, rematch.WhiteRegistrationId), new ManualPair(a, b)], bye);
        Assert.True(saved.Success);
        Assert.Single(saved.Warnings, w => w.StartsWith("Revanche"));
        Assert.Empty(saved.UnpairedPlayerNames);

        var reread = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!.Rounds[1];
        // Games are stored in the order given, with the colours as written, and the chosen player
        // holds the bye.
        Assert.Equal([rematch.BlackRegistrationId, a], reread.Games.Select(g => g.WhiteRegistrationId));
        Assert.Equal(bye, reread.ByeRegistrationId);
    }
}
