/*
 * Publishes local tournaments to a Turso database through TursoHttpClient. SyncAsync reads the ids
 * of the publishable, non-archived tournaments and sends each one through SyncTournamentAsync.
 * That method loads one tournament with its registrations and players, rounds and games, and
 * teams, then sends the output of BuildStatements as one batch. BuildStatements upserts the
 * tournament row and deletes its games, rounds, registrations and teams. It then upserts them
 * again from the local data, so rows removed locally disappear remotely. Errors come back as
 * SyncResult messages; cancellation is the one exception that propagates.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Persistence;
using Zugzwang.Turso;

namespace Zugzwang.Infrastructure.Sync;

/// <summary>
/// Publication des tournois locaux dans la base Turso (schéma de <see cref="TursoSchemaInitializer"/>) :
/// tournoi, joueurs, équipes, inscriptions, rondes et parties. Chaque publication réécrit en une
/// transaction les lignes du tournoi : une ronde ou une inscription supprimée localement disparaît
/// aussi en ligne. Les parties gardent leur identifiant local, auquel se réfèrent les résultats
/// proposés en ligne (ResultSubmissions). Les joueurs sont partagés entre tournois : leur
/// identifiant cloud vient de <see cref="TursoIdHelper.ResolvePlayerId"/> (FIDE, puis FFE, sinon local).
/// </summary>
public class TursoSyncService : ISyncService
{
    private readonly SyncSettingsStore _settingsStore;
    private readonly TursoHttpClient _client;
    private readonly IDbContextFactory<ZugzwangDbContext> _factory;

    public TursoSyncService(
        SyncSettingsStore settingsStore,
        TursoHttpClient client,
        IDbContextFactory<ZugzwangDbContext> factory)
    {
        _settingsStore = settingsStore;
        _client = client;
        _factory = factory;
    }

    /// <summary>
    /// This reloads the settings through Load on every access, so each sync and connection test
    /// checks it again.
    /// </summary>
    public bool IsConfigured => _settingsStore.Load().IsConfigured;

    /// <summary>
    /// When sync is not configured, no request is sent and the result is false.
    /// </summary>
    public async Task<bool> TestConnectionAsync(CancellationToken ct = default)
        => IsConfigured && await _client.TestConnectionAsync(ct);

    public async Task<SyncResult> SyncAsync(CancellationToken ct = default)
    {
        if (!IsConfigured) return NotConfigured;

        List<Guid> ids;
        // This context is disposed before any tournament is sent, and each SyncTournamentAsync
        // call opens its own.
        await using (var ctx = await _factory.CreateDbContextAsync(ct))
        {
            ids = await ctx.Tournaments
                .Where(t => t.IsPublishable && t.Status != TournamentStatus.ARCHIVED)
                .Select(t => t.Id)
                .ToListAsync(ct);
        }

        var synced = 0;
        var errors = new List<string>();
        // Tournaments are sent one at a time. A failure is recorded and the loop goes on, so one
        // failing tournament does not stop the rest.
        foreach (var id in ids)
        {
            var result = await SyncTournamentAsync(id, ct);
            if (result.Success) synced++;
            else errors.Add(result.ErrorMessage ?? id.ToString());
        }
        // The result succeeds only when nothing failed, and the count is the number of successes.
        // E.g. with 4 tournaments and 1 failure the result is (false, 3, that one message).
        // Several messages are joined with " ; ".
        return new SyncResult(errors.Count == 0, synced, errors.Count == 0 ? null : string.Join(" ; ", errors));
    }

    public async Task<SyncResult> SyncTournamentAsync(Guid tournamentId, CancellationToken ct = default)
    {
        if (!IsConfigured) return NotConfigured;

        // Any error except cancellation becomes a failed result carrying the exception's message,
        // while cancellation goes back to the caller.
        try
        {
            Tournament? tournament;
            await using (var ctx = await _factory.CreateDbContextAsync(ct))
            {
                // AsNoTracking fits because the entities are only read to build SQL. AsSplitQuery
                // loads each included collection in its own query. This avoids one join that
                // repeats the tournament for every registration and round combination.
                tournament = await ctx.Tournaments
                    .AsNoTracking()
                    .AsSplitQuery()
                    .Include(t => t.Registrations).ThenInclude(r => r.Player)
                    .Include(t => t.Rounds).ThenInclude(r => r.Games)
                    .Include(t => t.Teams)
                    .FirstOrDefaultAsync(t => t.Id == tournamentId, ct);
            }
            if (tournament is null)
                return new SyncResult(false, 0, "Tournoi introuvable dans la base locale.");

            // BuildStatements is an iterator, so its SQL is only produced as the batch enumerates
            // it.
            await _client.ExecuteBatchAsync(BuildStatements(tournament), ct);
            return new SyncResult(true, 1, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new SyncResult(false, 0, $"Publication impossible : {ex.Message}");
        }
    }

    private static SyncResult NotConfigured => new(false, 0, "Synchronisation Turso non configurée.");

    private static IEnumerable<(string sql, object[]? args)> BuildStatements(Tournament t)
    {
        // The same timestamp fills CreatedAt and UpdatedAt. Because Upsert never updates
        // CreatedAt, only the first publication of the tournament sets it.
        var now = DateTime.UtcNow;
        var id = t.Id.ToString();

        // Enums are sent as their integer values, collections and settings as JSON text, and the
        // start date as yyyy-MM-dd.
        yield return Upsert("Tournaments", new()
        {
            ["Id"] = id,
            ["Name"] = t.Name,
            ["StartDate"] = t.StartDate.ToString("yyyy-MM-dd"),
            ["TotalRounds"] = t.TotalRounds,
            ["Status"] = (int)t.Status,
            ["Language"] = (int)t.Language,
            ["TournamentType"] = (int)t.TournamentType,
            ["AcceleratedPairing"] = t.AcceleratedPairing is null ? null : JsonSerializer.Serialize(t.AcceleratedPairing),
            ["RequestedByeScore"] = t.RequestedByeScore,
            ["AgeCategorySystem"] = (int)t.AgeCategorySystem,
            ["CustomAgeCategoriesJson"] = JsonSerializer.Serialize(t.CustomAgeCategories),
            ["AgeCalculationMode"] = (int)t.AgeCalculationMode,
            ["TiebreakRules"] = JsonSerializer.Serialize(t.TiebreakRules),
            ["FeeRules"] = JsonSerializer.Serialize(t.FeeRules),
            ["EnableCheckIn"] = t.EnableCheckIn,
            ["CreatedByUserId"] = t.CreatedByUserId,
            ["City"] = t.City,
            ["ChiefArbiter"] = t.ChiefArbiter,
            ["IsTeamTournament"] = t.IsTeamTournament,
            ["TeamSize"] = t.TeamSize,
            ["TeamCompositionMode"] = (int)t.TeamCompositionMode,
            ["TeamWinPoints"] = t.TeamWinPoints,
            ["TeamDrawPoints"] = t.TeamDrawPoints,
            ["TeamLossPoints"] = t.TeamLossPoints,
            ["TeamEloCategoriesJson"] = JsonSerializer.Serialize(t.TeamEloCategories),
            ["KnockoutAfterRound"] = t.KnockoutAfterRound,
            ["TeamTiebreakRulesJson"] = JsonSerializer.Serialize(t.TeamTiebreakRules),
            ["IsExternal"] = t.IsExternal,
            ["AllowOnlineResultEntry"] = t.AllowOnlineResultEntry,
            ["IsPublishable"] = t.IsPublishable,
            ["CreatedAt"] = now,
            ["UpdatedAt"] = now,
        });

        // Les lignes filles du tournoi sont réécrites en entier (clés étrangères coupées par le lot).
        yield return ("DELETE FROM \"Games\" WHERE \"RoundId\" IN (SELECT \"Id\" FROM \"Rounds\" WHERE \"TournamentId\" = ?)", [id]);
        // Rounds are cleared only after the Games delete above, because that delete's subquery
        // needs these rows to find the tournament's games.
        yield return ("DELETE FROM \"Rounds\" WHERE \"TournamentId\" = ?", [id]);
        yield return ("DELETE FROM \"TournamentRegistrations\" WHERE \"TournamentId\" = ?", [id]);
        // Teams are deleted after the registrations, which may point to them through TeamId.
        yield return ("DELETE FROM \"Teams\" WHERE \"TournamentId\" = ?", [id]);

        // Teams are written before registrations, so every TeamId written below names a team row
        // that is already in place.
        foreach (var team in t.Teams)
            yield return Upsert("Teams", new()
            {
                ["Id"] = team.Id.ToString(),
                ["TournamentId"] = id,
                ["Name"] = team.Name,
                ["ClubName"] = team.ClubName,
                ["ClubNumber"] = team.ClubNumber,
                ["AverageEloAtRegistration"] = team.AverageEloAtRegistration,
                ["CategoryName"] = team.CategoryName,
                ["Status"] = (int)team.Status,
                ["CreatedAt"] = team.CreatedAt,
            });

        foreach (var reg in t.Registrations)
        {
            var p = reg.Player;
            // A player entered in several tournaments resolves to one cloud id, so each
            // publication updates that single shared row. The registration below uses the same id
            // as its PlayerId.
            var playerId = TursoIdHelper.ResolvePlayerId(p.FideId, p.NationalId, p.Id);
            yield return Upsert("Players", new()
            {
                ["Id"] = playerId,
                ["LastName"] = p.LastName,
                ["FirstName"] = p.FirstName,
                ["FideId"] = p.FideId,
                ["Federation"] = p.Federation,
                ["NationalId"] = p.NationalId,
                ["EloStandard"] = p.EloStandard,
                ["EloRapid"] = p.EloRapid,
                ["EloBlitz"] = p.EloBlitz,
                ["NationalRating"] = p.NationalRating,
                ["FideTitle"] = (int)p.FideTitle,
                ["BirthDate"] = p.BirthDate?.ToString("yyyy-MM-dd"),
                ["BirthDateIsYearOnly"] = p.BirthDateIsYearOnly,
                ["Gender"] = (int)p.Gender,
                ["Club"] = p.Club,
                ["CreatedAt"] = p.CreatedAt,
                ["UpdatedAt"] = p.UpdatedAt,
            });
            // RequestedByes is stored as JSON text, and a missing TeamId stays null.
            yield return Upsert("TournamentRegistrations", new()
            {
                ["Id"] = reg.Id.ToString(),
                ["TournamentId"] = id,
                ["PlayerId"] = playerId,
                ["PairingNumber"] = reg.PairingNumber,
                ["EloAtRegistration"] = reg.EloAtRegistration,
                ["NationalRatingAtRegistration"] = reg.NationalRatingAtRegistration,
                ["TitleAtRegistration"] = (int)reg.TitleAtRegistration,
                ["Status"] = (int)reg.Status,
                ["WithdrawalRound"] = reg.WithdrawalRound,
                ["RequestedByes"] = JsonSerializer.Serialize(reg.RequestedByes),
                ["IsPaid"] = reg.IsPaid,
                ["IsCheckedIn"] = reg.IsCheckedIn,
                ["RegisteredAt"] = reg.RegisteredAt,
                ["TeamId"] = reg.TeamId?.ToString(),
                ["BoardNumber"] = reg.BoardNumber,
            });
        }

        // Each round row goes before its games, which refer to it by RoundId. Games keep their
        // local ids, so the same game has the same id on every publication.
        foreach (var round in t.Rounds)
        {
            yield return Upsert("Rounds", new()
            {
                ["Id"] = round.Id.ToString(),
                ["TournamentId"] = id,
                ["RoundNumber"] = round.RoundNumber,
                ["Status"] = (int)round.Status,
                ["ScheduledAt"] = round.ScheduledAt,
                ["ByeRegistrationId"] = round.ByeRegistrationId?.ToString(),
            });
            foreach (var game in round.Games)
                yield return Upsert("Games", new()
                {
                    ["Id"] = game.Id.ToString(),
                    ["RoundId"] = round.Id.ToString(),
                    ["Board"] = game.Board,
                    ["WhiteRegistrationId"] = game.WhiteRegistrationId.ToString(),
                    ["BlackRegistrationId"] = game.BlackRegistrationId.ToString(),
                    ["Result"] = (int)game.Result,
                });
        }
    }

    /// <summary>INSERT … ON CONFLICT("Id") DO UPDATE : la date de création d'une ligne existante est gardée.</summary>
    private static (string sql, object[]? args) Upsert(string table, Dictionary<string, object?> row)
    {
        // Keys and Values of one dictionary are enumerated in the same order, so each ? lines up
        // with its column. E.g. keys Id, Name and CreatedAt give INSERT INTO "T"
        // ("Id","Name","CreatedAt") VALUES (?,?,?) ON CONFLICT("Id") DO UPDATE SET
        // "Name"=excluded."Name".
        var cols = string.Join(",", row.Keys.Select(k => $"\"{k}\""));
        var marks = string.Join(",", row.Keys.Select(_ => "?"));
        var sets = string.Join(",", row.Keys.Where(k => k is not ("Id" or "CreatedAt")).Select(k => $"\"{k}\"=excluded.\"{k}\""));
        return ($"INSERT INTO \"{table}\" ({cols}) VALUES ({marks}) ON CONFLICT(\"Id\") DO UPDATE SET {sets}", row.Values.ToArray()!);
    }
}
