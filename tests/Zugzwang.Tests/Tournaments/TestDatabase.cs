/*
 * Gives each test its own SQLite database in a temporary file, along with repositories that share
 * one context factory. Tests create fully loaded tournaments through it, and the file is deleted
 * on disposal.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zugzwang.Domain.Entities;
using Zugzwang.Infrastructure.Persistence;
using Zugzwang.Infrastructure.Persistence.Repositories;

namespace Zugzwang.Tests.Tournaments;

/// <summary>Base SQLite dans un fichier temporaire, ouverte comme MainWindow la configure.</summary>
internal sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// A new file name for each instance, so tests running in parallel never share a database.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"zugzwang-{Guid.NewGuid():N}.db");
    public IDbContextFactory<ZugzwangDbContext> Factory { get; }
    public TournamentRepository Tournaments { get; }
    public PlayerRepository Players { get; }

    public TestDatabase()
    {
        // Registered as a singleton; every repository and service built from it opens its own
        // context on the same file.
        Factory = new ServiceCollection()
            .AddDbContextFactory<ZugzwangDbContext>(o => o.UseSqlite($"Data Source={Path}"), ServiceLifetime.Singleton)
            .BuildServiceProvider()
            .GetRequiredService<IDbContextFactory<ZugzwangDbContext>>();
        using (var db = Factory.CreateDbContext())
        {
            // ApplyMissingColumns runs only after EnsureCreated has built the tables it works on.
            db.Database.EnsureCreated();
            SchemaUpdater.ApplyMissingColumns(db);
        }
        Tournaments = new TournamentRepository(Factory);
        Players = new PlayerRepository(Factory);
    }

    /// <summary>Tournoi de <paramref name="count"/> joueurs (Elo décroissant avec le numéro), relu en entier.</summary>
    public async Task<Tournament> CreateTournamentAsync(int count, Action<Tournament>? configure = null)
    {
        var tournament = new Tournament { Name = "Open test", StartDate = new DateOnly(2026, 3, 1), TotalRounds = 5 };
        // The configure callback runs before any player is added, so it can set flags and fee
        // rules but sees no registrations.
        configure?.Invoke(tournament);
        for (var i = 1; i <= count; i++)
        {
            // Ratings fall by 20 per number: 2180 for the first player and 2080 for the sixth.
            var player = new Player { LastName = $"JOUEUR{i:00}", FirstName = "Test", EloStandard = 2200 - 20 * i };
            await Players.AddAsync(player);
            tournament.Registrations.Add(new TournamentRegistration
            {
                TournamentId = tournament.Id, PlayerId = player.Id, Player = player,
                PairingNumber = i, EloAtRegistration = player.EloStandard,
            });
        }
        await Tournaments.AddAsync(tournament);
        // The reread returns the tournament as stored, with its registrations and players loaded
        // from the database.
        return (await Tournaments.GetByIdWithAllDataAsync(tournament.Id))!;
    }

    public void Dispose()
    {
        // Pooled connections keep the file open; clearing the pools first lets the delete go
        // through.
        SqliteConnection.ClearAllPools();
        File.Delete(Path);
    }
}
