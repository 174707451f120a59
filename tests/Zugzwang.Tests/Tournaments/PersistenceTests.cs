/*
 * Checks the local SQLite persistence layer through TestDatabase's repositories. The tests cover
 * tournaments with their list-valued settings, saving a detached tournament graph, the player
 * repository's duplicate search and rating refresh, and teams with their members. A last test
 * checks that SchemaUpdater restores columns missing from an older file. Each test builds its own
 * TestDatabase and creates tournaments with CreateTournamentAsync, whose players are named
 * JOUEUR01, JOUEUR02 and so on.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Persistence;
using Zugzwang.Infrastructure.Persistence.Repositories;

namespace Zugzwang.Tests.Tournaments;

public class PersistenceTests
{
    [Fact]
    public async Task Tournament_and_registrations_are_stored_and_read_back_with_their_lists()
    {
        using var db = new TestDatabase();
        // Four players, with the callback setting the list properties before the tournament is
        // saved.
        var tournament = await db.CreateTournamentAsync(4, t =>
        {
            t.TiebreakRules = [TiebreakType.BuchholzCut1, TiebreakType.Wins];
            t.FeeRules = [new RegistrationFeeRule { Label = "Jeunes", RuleType = FeeRuleType.MaxAge, MaxAge = 18, Amount = 5m }];
        });

        // Registrations come back in pairing order, with their players loaded.
        Assert.Equal(["JOUEUR01 Test", "JOUEUR02 Test", "JOUEUR03 Test", "JOUEUR04 Test"],
            tournament.Registrations.Select(r => r.Player.FullName));
        // List properties keep their order across the round trip.
        Assert.Equal([TiebreakType.BuchholzCut1, TiebreakType.Wins], tournament.TiebreakRules);
        Assert.Equal(18, tournament.FeeRules.Single().MaxAge);
        Assert.Single(await db.Tournaments.GetAllAsync());
    }

    [Fact]
    public async Task UpdateAsync_saves_a_detached_graph_without_losing_database_only_columns()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(3);
        // Flagged for cloud removal before the update, so the update must keep this database-only
        // flag.
        await db.Tournaments.MarkForCloudRemovalAsync(tournament.Id);

        // Comme l'écran des rondes : retrait d'un joueur non pointé, plus une inscription nouvelle.
        tournament.Registrations[0].Status = RegistrationStatus.Withdrawn;
        // RequestedByes holds round numbers, and adding round 2 must be saved by the detached
        // update.
        tournament.Registrations[0].RequestedByes.Add(2);
        var newcomer = new Player { LastName = "NOUVEAU", FirstName = "Venu" };
        tournament.Registrations.Add(new TournamentRegistration { TournamentId = tournament.Id, PlayerId = newcomer.Id, Player = newcomer, PairingNumber = 4 });
        // The graph comes from an earlier context, so UpdateAsync has to update the changed
        // registration and add the new player and registration.
        await db.Tournaments.UpdateAsync(tournament);

        var reread = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!;
        Assert.Equal(RegistrationStatus.Withdrawn, reread.Registrations[0].Status);
        Assert.Equal([2], reread.Registrations[0].RequestedByes);
        Assert.Equal("NOUVEAU Venu", reread.Registrations[3].Player.FullName);
        // The removal flag set before the update survived it.
        Assert.Equal([tournament.Id], await db.Tournaments.GetPendingCloudRemovalsAsync());

        await db.Tournaments.CancelCloudRemovalAsync(tournament.Id);
        Assert.Empty(await db.Tournaments.GetPendingCloudRemovalsAsync());
        // The newcomer's registration is removed on its own before the tournament is deleted.
        await db.Tournaments.DeleteRegistrationAsync(reread.Registrations[3].Id);
        await db.Tournaments.DeleteAsync(tournament.Id);
        Assert.Empty(await db.Tournaments.GetAllAsync());
        // Deleting the tournament keeps its players: three originals plus the newcomer.
        Assert.Equal(4, (await db.Players.GetAllAsync()).Count);
    }

    [Fact]
    public async Task Player_repository_finds_duplicates_and_refreshes_only_unpaired_registrations()
    {
        using var db = new TestDatabase();
        // Two players in a tournament that gets paired, then the first one also joins a rapid
        // tournament with no other registrations.
        var started = await db.CreateTournamentAsync(2);
        var pending = await db.CreateTournamentAsync(0, t => t.TournamentType = TournamentType.Rapid);
        var player = started.Registrations[0].Player;
        // Pairing round 1 ties the started tournament's registrations to games, so they no longer
        // count as unpaired.
        await new Zugzwang.Infrastructure.Services.RoundService(db.Factory).GeneratePairingsAsync(started.Id);
        pending.Registrations.Add(new TournamentRegistration { TournamentId = pending.Id, PlayerId = player.Id, Player = player, PairingNumber = 1 });
        await db.Tournaments.UpdateAsync(pending);

        player.FideId = "651234";
        player.EloStandard = 2300;
        player.EloRapid = 2250;
        await db.Players.UpdateAsync(player);
        // Only the rapid tournament's registration is refreshed, so one row.
        Assert.Equal(1, await db.Players.RefreshUnpairedRegistrationsEloAsync(player.Id));

        // That registration takes the new rapid rating, since the tournament is rapid.
        Assert.Equal(2250, (await db.Tournaments.GetByIdWithAllDataAsync(pending.Id))!.Registrations[0].EloAtRegistration);
        // The paired registration keeps the rating it had before the player was updated.
        Assert.Equal(2180, (await db.Tournaments.GetByIdWithAllDataAsync(started.Id))!.Registrations[0].EloAtRegistration);
        // Surrounding spaces in the FIDE id are ignored when matching.
        Assert.Equal(player.Id, (await db.Players.FindDuplicateAsync(" 651234 ", null))?.Id);
        // Excluding the player itself leaves no other record with that id.
        Assert.Null(await db.Players.FindDuplicateAsync("651234", null, excludePlayerId: player.Id));
        // Empty or blank ids match nothing.
        Assert.Null(await db.Players.FindDuplicateAsync("", "  "));
        // The name search ignores case.
        Assert.Single(await db.Players.SearchAsync("joueur01"));

        // L'index unique reste le filet de sécurité contre deux fiches d'un même code FIDE.
        var copy = new Player { LastName = "COPIE", FirstName = "Fiche", FideId = "651234" };
        // A second record with the same FIDE id is still refused by the unique index when
        // FindDuplicateAsync is not called.
        var error = await Assert.ThrowsAsync<DbUpdateException>(() => db.Players.AddAsync(copy));
        // 19 is SQLite's constraint-violation error code.
        Assert.Equal(19, ((SqliteException)error.InnerException!).SqliteErrorCode);
    }

    [Fact]
    public async Task Team_repository_saves_teams_and_their_members()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(3);
        var teams = new TeamRepository(db.Factory);
        var team = new Team { TournamentId = tournament.Id, Name = "Bron 1", ClubName = "Cercle de Bron" };
        await teams.AddAsync(team);
        // Each tuple is a registration id, a team id and a board number.
        await teams.UpdateMembershipAsync([(tournament.Registrations[1].Id, team.Id, 1), (tournament.Registrations[2].Id, team.Id, 2)]);

        // Members are sorted by board number before the names are compared.
        var members = (await teams.GetByTournamentAsync(tournament.Id)).Single().Members.OrderBy(m => m.BoardNumber);
        Assert.Equal(["JOUEUR02 Test", "JOUEUR03 Test"], members.Select(m => m.Player.FullName));

        await teams.DeleteAsync(team.Id);
        // Deleting the team clears TeamId on its registrations and keeps the registrations.
        Assert.All((await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!.Registrations, r => Assert.Null(r.TeamId));
    }

    [Fact]
    public async Task SchemaUpdater_adds_to_an_older_file_the_columns_it_lacks()
    {
        using var db = new TestDatabase();
        // City is given a value, so the dropped column held data.
        var tournament = await db.CreateTournamentAsync(1, t => t.City = "Lyon");
        await using (var old = await db.Factory.CreateDbContextAsync())
        {
            // Dropping these columns reproduces a file written before they existed.
            await old.Database.ExecuteSqlRawAsync("ALTER TABLE \"Tournaments\" DROP COLUMN \"City\"");
            await old.Database.ExecuteSqlRawAsync("ALTER TABLE \"Tournaments\" DROP COLUMN \"Settings\"");
            await old.Database.ExecuteSqlRawAsync("ALTER TABLE \"TournamentRegistrations\" DROP COLUMN \"IsCheckedIn\"");
        }

        await using (var context = await db.Factory.CreateDbContextAsync())
        {
            // EnsureCreated leaves an existing database as it is, so adding the missing columns
            // falls to SchemaUpdater.
            context.Database.EnsureCreated();
            SchemaUpdater.ApplyMissingColumns(context);
            // A second pass finds nothing missing and must not fail.
            SchemaUpdater.ApplyMissingColumns(context);
        }

        var reread = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!;
        // Restored columns take their defaults, so the old City value is gone.
        Assert.Null(reread.City);
        Assert.Equal(0, reread.Settings.AccelerationValue);
        Assert.False(reread.Registrations.Single().IsCheckedIn);
    }
}
