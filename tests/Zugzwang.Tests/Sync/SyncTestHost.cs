/*
 * Runs the Turso server from StubHost in-process on a free loopback port with a temporary cloud
 * database, and creates the cloud schema through a TursoHttpClient. It then builds a service
 * provider wired like the desktop window over a temporary local SQLite database. Instances come
 * only from StartAsync, which sets the app, then the client, then the services, since Url, Client
 * and Services depend on each other in that order. Tests resolve services with Get, send raw cloud
 * SQL through Client, and get a ready-made tournament from AddPlayedTournamentAsync. DisposeAsync
 * stops everything and deletes the cloud file.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Auth;
using Zugzwang.Infrastructure.Persistence.Repositories;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Infrastructure.Sync;
using Zugzwang.Stubs;
using Zugzwang.Tests.Tournaments;
using Zugzwang.Turso;
using Zugzwang.Turso.Identity;

// DesktopAuthService & co. sont marqués « windows » : hors Windows, le stand-in ProtectedData les fait tourner.
#pragma warning disable CA1416

namespace Zugzwang.Tests.Sync;

/// <summary>
/// Stand-in Turso démarré dans le processus (schéma cloud créé) et services câblés comme MainWindow
/// sur une base locale SQLite temporaire.
/// </summary>
public sealed class SyncTestHost : IAsyncDisposable
{
    /// <summary>
    /// Given both to the server as Turso:AuthToken and to every client, so their requests match.
    /// </summary>
    public const string Token = "jeton-sync";
    /// <summary>
    /// One lock for all hosts, so saves to the settings store from tests running at the same time
    /// don't overlap.
    /// </summary>
    private static readonly object SaveGate = new();
    /// <summary>
    /// A unique name per host keeps concurrent tests from sharing a cloud database.
    /// </summary>
    private readonly string _cloudDb = Path.Combine(Path.GetTempPath(), $"zugzwang-cloud-{Guid.NewGuid():N}.db");
    private readonly TestDatabase _local = new();
    /// <summary>
    /// Set by StartAsync and null before it.
    /// </summary>
    private WebApplication _app = null!;

    /// <summary>
    /// The server chooses its port, so the bound address is read back here after start.
    /// </summary>
    public string Url => _app.Urls.First();
    public TursoHttpClient Client { get; private set; } = null!;
    public ServiceProvider Services { get; private set; } = null!;
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public static async Task<SyncTestHost> StartAsync()
    {
        var host = new SyncTestHost();
        // Port 0 lets the server pick a free port, and the token and database path are passed as
        // configuration overrides.
        host._app = StubHost.Build(["--urls", "http://127.0.0.1:0", $"--Turso:AuthToken={Token}", $"--Turso:DatabasePath={host._cloudDb}"]);
        await host._app.StartAsync();
        host.Client = new TursoHttpClient(host.Url, Token);
        // The schema has to exist before any sync or identity call.
        await TursoSchemaInitializer.InitializeAsync(host.Client);
        host.Services = host.BuildServices();
        return host;
    }

    private ServiceProvider BuildServices()
    {
        // Adresse et jeton gardés en mémoire par le magasin (appsettings.json Turso:Url / Turso:AuthToken au programme).
        var settings = new SyncSettingsStore();
        lock (SaveGate) settings.Save(new SyncSettings { TursoUrl = Url, TursoAuthToken = Token });

        var services = new ServiceCollection();
        services.AddLogging();
        // A single local context factory, so repositories and sync services all see the same
        // SQLite file.
        services.AddSingleton(_local.Factory);
        services.AddTransient<IPlayerRepository, PlayerRepository>();
        services.AddTransient<ITournamentRepository, TournamentRepository>();
        services.AddTransient<IRoundService, RoundService>();
        services.AddSingleton(settings);
        services.AddSingleton(Client);
        // The sync and pull services are singletons sharing the one client and settings store.
        services.AddSingleton<ISyncService, TursoSyncService>();
        services.AddSingleton<IResultSubmissionPull, ResultSubmissionPullService>();
        services.AddSingleton<IPendingRegistrationPullService, PendingRegistrationPullService>();
        // Users and roles live in Turso through the client, not in the local database.
        services.AddSingleton<IUserStore<ZugzwangUser>>(new TursoUserStore(Client));
        services.AddSingleton<IRoleStore<ZugzwangRole>>(new TursoRoleStore(Client));
        // Registers UserManager and RoleManager over those stores, for IdentitySeeder and
        // DesktopAuthService.
        services.AddIdentityCore<ZugzwangUser>().AddRoles<ZugzwangRole>();
        services.AddSingleton<LocalSessionStore>();
        services.AddSingleton<DesktopAuthStateProvider>();
        services.AddSingleton<IAuthService, DesktopAuthService>();
        return services.BuildServiceProvider();
    }

    /// <summary>Tournoi rapide joué en local : 3 joueurs (id FIDE, id FFE, aucun), ronde 1 (1-0 au 1er échiquier, un exempt).</summary>
    public async Task<Tournament> AddPlayedTournamentAsync()
    {
        // Rapid type, so online imports into this tournament take the rapid rating.
        var t = new Tournament { Name = "Open rapide de Test", StartDate = new DateOnly(2026, 5, 1), TotalRounds = 5, TournamentType = TournamentType.Rapid, City = "Lyon" };
        Player[] players =
        [
            new() { LastName = "ALPHA", FirstName = "Anne", FideId = "12345678", EloRapid = 2050 },
            new() { LastName = "BRAVO", FirstName = "Bruno", NationalId = "A12345", NationalRating = 1800 },
            new() { LastName = "CHARLIE", FirstName = "Chloé" },
        ];
        // Pairing numbers follow array order, 1 to 3.
        t.Registrations.AddRange(players.Select((p, i) => new TournamentRegistration
            { TournamentId = t.Id, Player = p, PlayerId = p.Id, PairingNumber = i + 1, EloAtRegistration = p.EloRapid }));
        // CHARLIE, the third registration, has the bye in round 1.
        var round = new Round { TournamentId = t.Id, RoundNumber = 1, Status = RoundStatus.Completed, ByeRegistrationId = t.Registrations[2].Id };
        round.Games.Add(new Game { RoundId = round.Id, Board = 1, WhiteRegistrationId = t.Registrations[0].Id, BlackRegistrationId = t.Registrations[1].Id, Result = GameResult.WhiteWin });
        t.Rounds.Add(round);

        // Adding the tournament saves its players, registrations, round and game together.
        await using var ctx = await _local.Factory.CreateDbContextAsync();
        ctx.Tournaments.Add(t);
        await ctx.SaveChangesAsync();
        return t;
    }

    public async ValueTask DisposeAsync()
    {
        // Services are disposed before the client they hold and the server they call.
        await Services.DisposeAsync();
        Client.Dispose();
        await _app.DisposeAsync();
        _local.Dispose();
        File.Delete(_cloudDb);
    }
}
