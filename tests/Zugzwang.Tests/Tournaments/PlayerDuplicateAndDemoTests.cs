/*
 * Exercises the player duplicate service and the demo seeder against a throwaway SQLite database.
 * The duplicate tests build fiches with a local helper that registers them into tournaments. They
 * then check three things: a scan sorts fiches into mergeable groups, ambiguous groups and
 * unregistered fiches; merging moves registrations onto the kept fiche and combines their fields;
 * and a merge is refused when two fiches share a tournament. The seeder test checks what two
 * successive seeding calls leave behind.
 */
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;

namespace Zugzwang.Tests.Tournaments;

public class PlayerDuplicateAndDemoTests
{
    /// <summary>
    /// Stores the player only when it is not already in the database, so the same fiche can be
    /// registered into several tournaments. The pairing number continues from the tournament's
    /// current registration count, and the tournament is saved together with its new registration.
    /// </summary>
    private static async Task<Player> RegisterAsync(TestDatabase db, Tournament tournament, Player player)
    {
        if (await db.Players.GetByIdAsync(player.Id) is null) await db.Players.AddAsync(player);
        tournament.Registrations.Add(new TournamentRegistration
        {
            TournamentId = tournament.Id, PlayerId = player.Id, Player = player, PairingNumber = tournament.Registrations.Count + 1,
        });
        await db.Tournaments.UpdateAsync(tournament);
        return player;
    }

    [Fact]
    public async Task Scan_finds_duplicates_and_merge_moves_their_registrations()
    {
        using var db = new TestDatabase();
        var first = await db.CreateTournamentAsync(0, t => t.Name = "Open d'hiver");
        var second = await db.CreateTournamentAsync(0, t => t.Name = "Rapide de printemps");
        // The two fiches differ only by case and accents in their names, and each carries a field
        // the other lacks; the merge is later expected to combine those fields.
        var kept = await RegisterAsync(db, first, new Player { LastName = "Dupont", FirstName = "Jérôme", NationalId = "K12345" });
        var copy = await RegisterAsync(db, second, new Player { LastName = "DUPONT", FirstName = "Jerome", BirthDate = new DateOnly(1990, 4, 2) });
        // The two same-name fiches with different FIDE ids form the group the scan reports as not
        // mergeable, and the fiche with no registration is the one reported as dead.
        await db.Players.AddRangeAsync(
        [
            new Player { LastName = "MARTIN", FirstName = "Paul", FideId = "111" },
            new Player { LastName = "Martin", FirstName = "Paul", FideId = "222" },
            new Player { LastName = "OUBLIE", FirstName = "Fiche" },
        ]);
        var duplicates = new PlayerDuplicateService(db.Factory);

        var scan = await duplicates.ScanAsync();
        var mergeable = Assert.Single(scan.Groups, g => g.IsMergeable);
        Assert.Equal([kept.Id, copy.Id], mergeable.Fiches.Select(p => p.Id));
        Assert.Single(scan.Groups, g => !g.IsMergeable);
        Assert.Equal(["OUBLIE"], scan.DeadFiches.Select(d => d.Player.LastName));

        var merged = await duplicates.MergeAllUnambiguousAsync();
        // Traced counts: one group merged, the copy's single registration moved, the copy deleted,
        // and the ambiguous pair skipped.
        Assert.Equal((1, 1, 1, 1), (merged.GroupsMerged, merged.RegistrationsMoved, merged.PlayersDeleted, merged.AmbiguousGroupsSkipped));
        var moved = (await db.Tournaments.GetByIdWithAllDataAsync(second.Id))!.Registrations.Single();
        Assert.Equal(kept.Id, moved.PlayerId);
        Assert.Equal(new DateOnly(1990, 4, 2), moved.Player.BirthDate);
        Assert.Equal("K12345", moved.Player.NationalId);

        // Two ids are passed but only one deletion is reported, and the player count goes from
        // four after the merge to three.
        Assert.Equal(1, await duplicates.DeletePlayersAsync(scan.DeadFiches.Select(d => d.Player.Id).Append(kept.Id).ToList()));
        Assert.Equal(3, (await db.Players.GetAllAsync()).Count);
    }

    [Fact]
    public async Task Merge_is_refused_when_both_fiches_play_the_same_tournament()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(0, t => t.Name = "Open d'hiver");
        var kept = await RegisterAsync(db, tournament, new Player { LastName = "DURAND", FirstName = "Eva", FideId = "333" });
        var copy = await RegisterAsync(db, tournament, new Player { LastName = "DURAND", FirstName = "Eva" });

        // Both fiches are registered in the same tournament, so moving the copy's registration
        // would put one player twice in it.
        var result = await new PlayerDuplicateService(db.Factory).MergeAsync(kept.Id, [copy.Id]);

        Assert.False(result.Success);
        Assert.Equal(["Open d'hiver"], result.ConflictTournaments);
        Assert.Equal(2, (await db.Players.GetAllAsync()).Count);
    }

    [Fact]
    public async Task Demo_seeder_creates_a_tournament_with_played_rounds()
    {
        using var db = new TestDatabase();
        var seeder = new DemoDataSeeder(db.Factory);

        var id = await seeder.SeedDemoTournamentAsync();
        // The second id is ignored; after both calls the database still holds 12 players, as many
        // as the demo tournament's registrations.
        await seeder.SeedDemoTournamentAsync();

        var demo = (await db.Tournaments.GetByIdWithAllDataAsync(id))!;
        Assert.Equal(12, demo.Registrations.Count);
        Assert.Equal(3, demo.Rounds.Count);
        Assert.All(demo.Rounds, r => Assert.Equal(RoundStatus.Completed, r.Status));
        Assert.All(demo.Rounds.SelectMany(r => r.Games), g => Assert.NotEqual(GameResult.NotPlayed, g.Result));
        Assert.Equal(12, (await db.Players.GetAllAsync()).Count);
    }
}
