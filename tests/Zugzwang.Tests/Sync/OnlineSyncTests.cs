/*
 * Exercises cloud sync against an in-process Turso host. The tests cover publishing a played
 * tournament and republishing it after local edits, and pulling result proposals posted online.
 * They also cover importing confirmed online registrations into the local database, and how the
 * services behave when Turso is unreachable or unconfigured. Each test starts a SyncTestHost and
 * adds the same three-player played tournament locally. Cloud rows are checked with raw SQL
 * through host.Client, local rows through the EF Core context factory. Published rows keep the
 * local tournament and game ids, so online rows can be inserted that point at them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Persistence;
using Zugzwang.Infrastructure.Sync;
using Zugzwang.Turso;

namespace Zugzwang.Tests.Sync;

public class OnlineSyncTests
{
    [Fact]
    public async Task Tournoi_joue_publie_puis_relu_dans_le_cloud()
    {
        await using var host = await SyncTestHost.StartAsync();
        var t = await host.AddPlayedTournamentAsync();
        var sync = host.Get<ISyncService>();

        // Publishes only this tournament, and the result reports one tournament synced.
        var result = await sync.SyncTournamentAsync(t.Id);
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(1, result.TournamentsSynced);

        var row = Assert.Single(await host.Client.QueryAsync(
            "SELECT \"Name\",\"TournamentType\",\"TotalRounds\",\"StartDate\",\"City\" FROM \"Tournaments\" WHERE \"Id\" = ?", [t.Id]));
        // The tournament type comes back as an integer (Rapid read back as 1) and the start date
        // as an ISO date string.
        Assert.Equal(["Open rapide de Test", 1L, 5L, "2026-05-01", "Lyon"], row.Values);
        // Joueurs partagés entre tournois : id cloud tiré de l'id FIDE, sinon FFE, sinon l'id local.
        var playerIds = (await host.Client.QueryAsync(
            "SELECT \"PlayerId\" FROM \"TournamentRegistrations\" WHERE \"TournamentId\" = ? ORDER BY \"PairingNumber\"", [t.Id]))
            .Select(r => r["PlayerId"]);
        // In pairing order: ALPHA's cloud id derives from its FIDE id, BRAVO's from "FFE:" plus
        // its national id, and CHARLIE keeps its local id because it has neither.
        Assert.Equal([TursoIdHelper.GenerateDeterministicGuid("12345678").ToString(),
            TursoIdHelper.GenerateDeterministicGuid("FFE:A12345").ToString(), t.Registrations[2].PlayerId.ToString()], playerIds);
        // One player row per registration, three in all.
        Assert.Equal(3L, (await host.Client.QueryAsync("SELECT COUNT(*) AS n FROM \"Players\""))[0]["n"]);

        // Republication après un changement local : la partie est mise à jour, une ronde supprimée
        // localement disparaît en ligne, rien n'est dupliqué ; SyncAsync reprend les tournois publiables.
        var factory = host.Get<IDbContextFactory<ZugzwangDbContext>>();
        await using (var ctx = await factory.CreateDbContextAsync())
        {
            // Turns every local game into a draw, and there is only the round-1 game.
            await ctx.Games.ExecuteUpdateAsync(s => s.SetProperty(g => g.Result, GameResult.Draw));
            // An empty round 2 is added here and deleted locally later, to check that the cloud
            // follows.
            ctx.Rounds.Add(new() { TournamentId = t.Id, RoundNumber = 2 });
            await ctx.SaveChangesAsync();
        }
        // SyncAsync finds the publishable tournament by itself: success, one tournament, no error.
        Assert.Equal(new SyncResult(true, 1, null), await sync.SyncAsync());
        await using (var ctx = await factory.CreateDbContextAsync())
            await ctx.Rounds.Where(r => r.RoundNumber == 2).ExecuteDeleteAsync();
        Assert.True((await sync.SyncTournamentAsync(t.Id)).Success);

        var games = await host.Client.QueryAsync("SELECT \"Result\" FROM \"Games\"");
        // Still one game row, updated in place, with the draw stored as 3.
        Assert.Equal(3L, Assert.Single(games)["Result"]);
        // Only round 1 is left online.
        Assert.Single(await host.Client.QueryAsync("SELECT \"Id\" FROM \"Rounds\""));
        // Republishing did not duplicate the three registrations.
        Assert.Equal(3, (await host.Client.QueryAsync("SELECT \"Id\" FROM \"TournamentRegistrations\"")).Count);
    }

    [Fact]
    public async Task Resultat_propose_en_ligne_tire_puis_valide_sur_sa_partie()
    {
        await using var host = await SyncTestHost.StartAsync();
        var t = await host.AddPlayedTournamentAsync();
        // Publishing first puts the game id online, so the proposal below can refer to it.
        Assert.True((await host.Get<ISyncService>().SyncTournamentAsync(t.Id)).Success);
        var game = t.Rounds[0].Games[0];

        // Le site public enregistre une proposition (nulle) pour la partie publiée.
        await host.Client.ExecuteAsync(
            "INSERT INTO \"ResultSubmissions\" (\"Id\",\"TournamentId\",\"GameId\",\"ProposedResult\",\"SubmittedAt\") VALUES (?,?,?,?,?)",
            [Guid.NewGuid(), t.Id, game.Id, (int)GameResult.Draw, DateTime.UtcNow]);

        var pull = host.Get<IResultSubmissionPull>();
        // The host saved the URL and token in the settings store, so the pull counts as
        // configured.
        Assert.True(pull.IsConfigured);
        var proposal = Assert.Single(await pull.GetPendingAsync(t.Id));
        Assert.Equal(game.Id, proposal.GameId);
        Assert.Equal(GameResult.Draw, proposal.ProposedResult);
        // Proposals are filtered by tournament, so an unknown id gets none.
        Assert.Empty(await pull.GetPendingAsync(Guid.NewGuid()));

        // Validation comme RoundManager.HandleProposal : résultat enregistré, proposition consommée.
        Assert.True((await host.Get<IRoundService>().RecordResultAsync(proposal.GameId, proposal.ProposedResult)).Success);
        // Marking the proposal consumed removes it from the pending list.
        await pull.MarkConsumedAsync(proposal.Id);
        Assert.Empty(await pull.GetPendingAsync(t.Id));
        await using var ctx = await host.Get<IDbContextFactory<ZugzwangDbContext>>().CreateDbContextAsync();
        // The local game now holds the proposed result.
        Assert.Equal(GameResult.Draw, (await ctx.Games.SingleAsync(g => g.Id == game.Id)).Result);
    }

    [Fact]
    public async Task Inscriptions_en_ligne_confirmees_importees_dans_la_base_locale()
    {
        await using var host = await SyncTestHost.StartAsync();
        var t = await host.AddPlayedTournamentAsync();
        // tournoiInconnu serves both as a registration id and as the id of a tournament that
        // exists only online.
        Guid nouveau = Guid.NewGuid(), dejaInscrit = Guid.NewGuid(), nonConfirme = Guid.NewGuid(), tournoiInconnu = Guid.NewGuid();
        // Le formulaire public inscrit à un tournoi publié : celui-ci, et un autre publié d'un autre poste.
        Assert.True((await host.Get<ISyncService>().SyncTournamentAsync(t.Id)).Success);
        // Inserted straight into the cloud, this tournament has no local counterpart.
        await host.Client.ExecuteAsync(
            "INSERT INTO \"Tournaments\" (\"Id\",\"Name\",\"StartDate\",\"TotalRounds\",\"CreatedAt\",\"UpdatedAt\") VALUES (?,?,?,?,?,?)",
            [tournoiInconnu, "Autre poste", "2026-06-01", 7, DateTime.UtcNow, DateTime.UtcNow]);
        // Every pending row carries the same ratings, standard 1900 and rapid 1850. Status 1 marks
        // it confirmed and 0 unconfirmed, as the count below shows.
        async Task Pending(Guid id, Guid tournamentId, string lastName, string? fideId, int status) =>
            await host.Client.ExecuteAsync(
                "INSERT INTO \"PendingRegistrations\" (\"Id\",\"TournamentId\",\"Email\",\"LastName\",\"FirstName\",\"FideId\"," +
                "\"ScrapedFideStandard\",\"ScrapedFideRapid\",\"Status\",\"CreatedAt\",\"ConfirmedAt\") VALUES (?,?,?,?,?,?,?,?,?,?,?)",
                [id, tournamentId, "joueur@example.org", lastName, "Test", fideId, 1900, 1850, status, DateTime.UtcNow, DateTime.UtcNow]);
        await Pending(nouveau, t.Id, "DELTA", "87654321", 1);
        // ALPHA with FIDE id 12345678 is already registered locally, so this row is skipped as a
        // duplicate.
        await Pending(dejaInscrit, t.Id, "ALPHA", "12345678", 1);
        await Pending(nonConfirme, t.Id, "ECHO", null, 0);
        await Pending(tournoiInconnu, tournoiInconnu, "FOXTROT", null, 1);

        var pull = host.Get<IPendingRegistrationPullService>();
        // Only this tournament's two confirmed rows are returned, leaving out the unconfirmed row
        // and the other tournament's row.
        Assert.Equal(2, (await pull.GetConfirmedPendingAsync(t.Id)).Count);
        var result = await pull.ImportAsync(t.Id);
        // One imported (DELTA), one skipped as already registered (ALPHA), no errors.
        Assert.Equal((1, 1, 0), (result.Imported, result.SkippedDuplicateRegistration, result.Errors));

        // Nouveau joueur, numéro d'appariement suivant, Elo rapide (tournoi rapide), non payé.
        await using (var ctx = await host.Get<IDbContextFactory<ZugzwangDbContext>>().CreateDbContextAsync())
        {
            var reg = await ctx.TournamentRegistrations.Include(r => r.Player).SingleAsync(r => r.Player.LastName == "DELTA");
            // DELTA gets pairing number 4, after the three existing players. It takes the rapid
            // rating 1850 because the tournament is rapid, and it starts unpaid.
            Assert.Equal((t.Id, 4, 1850, false, "87654321"), (reg.TournamentId, reg.PairingNumber, reg.EloAtRegistration, reg.IsPaid, reg.Player.FideId));
            // The three original registrations plus DELTA, with ALPHA not added twice.
            Assert.Equal(4, await ctx.TournamentRegistrations.CountAsync());
        }

        // Tournoi absent de ce poste : la ligne est rejetée pour ne pas revenir à chaque passage.
        Assert.Equal(1, (await pull.ImportAsync(tournoiInconnu)).Errors);
        // Reads each online row's status, and whether ImportedAt was set, keyed by id.
        var status = (await host.Client.QueryAsync("SELECT \"Id\",\"Status\",\"ImportedAt\" FROM \"PendingRegistrations\""))
            .ToDictionary(r => Guid.Parse((string)r["Id"]!), r => (r["Status"], r["ImportedAt"] is not null));
        // Both handled rows move to status 2 with an import date, the duplicate included, so
        // neither is fetched again.
        Assert.Equal((2L, true), status[nouveau]);
        Assert.Equal((2L, true), status[dejaInscrit]);
        Assert.Equal((0L, false), status[nonConfirme]);
        // The rejected row gets status 3 and no import date, and the unconfirmed row above is left
        // untouched.
        Assert.Equal((3L, false), status[tournoiInconnu]);
        // A second import for the tournament finds nothing left to process.
        Assert.Equal(0, (await pull.ImportAsync(t.Id)).Total);
    }

    [Fact]
    public async Task Turso_injoignable_ou_non_configure()
    {
        await using var host = await SyncTestHost.StartAsync();
        var t = await host.AddPlayedTournamentAsync();
        var factory = host.Get<IDbContextFactory<ZugzwangDbContext>>();

        // Configuré mais injoignable : test de connexion négatif, publication en échec sans exception.
        var unreachable = new TursoSyncService(host.Get<SyncSettingsStore>(), new TursoHttpClient("http://127.0.0.1:1", SyncTestHost.Token), factory);
        Assert.True(unreachable.IsConfigured);
        Assert.False(await unreachable.TestConnectionAsync());
        var failed = await unreachable.SyncTournamentAsync(t.Id);
        Assert.False(failed.Success);
        Assert.NotNull(failed.ErrorMessage);
        // The host's own sync service still reaches the server, so the failure comes from the
        // address alone.
        Assert.True(await host.Get<ISyncService>().TestConnectionAsync());

        // Rien dans appsettings.json : non configuré, aucun appel au cloud.
        var none = new SyncSettingsStore();
        // Built with the working client, yet unconfigured, because the settings store decides and
        // this one holds none of the host's URL and token.
        var notConfigured = new TursoSyncService(none, host.Client, factory);
        Assert.False(notConfigured.IsConfigured);
        Assert.False(await notConfigured.TestConnectionAsync());
        Assert.False((await notConfigured.SyncTournamentAsync(t.Id)).Success);
        Assert.Empty(await new ResultSubmissionPullService(none).GetPendingAsync(t.Id));
        var pending = new PendingRegistrationPullService(none, factory, host.Get<IPlayerRepository>(), NullLogger<PendingRegistrationPullService>.Instance);
        Assert.False(pending.IsConfigured);
        Assert.Equal(0, (await pending.ImportAsync(t.Id)).Total);
        // Neither the unreachable nor the unconfigured service published anything, so the cloud
        // has no tournament.
        Assert.Empty(await host.Client.QueryAsync("SELECT \"Id\" FROM \"Tournaments\""));
    }
}
