/*
 * Reads the result proposals that players submitted and that are not yet consumed for a
 * tournament, and lets the caller stamp each one as consumed once it has been handled.
 * GetPendingAsync maps the remote rows to ResultSubmissionDto, and MarkConsumedAsync sets
 * ConsumedAt so that the row drops out of the next query. Both methods load the settings and open
 * a short-lived client on each call, and they turn any failure into an empty list or a silent
 * return.
 */
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Enums;
using Zugzwang.Turso;

namespace Zugzwang.Infrastructure.Sync;

/// <summary>
/// Lit la table Turso "ResultSubmissions" (alimentée par les joueurs via l'espace
/// public) et marque les lignes consommées. L'application des résultats dans
/// Game est faite par l'écran des rondes (RoundManager), proposition par proposition.
///
/// Cf. Features/SPEC_INSCRIPTIONS_PROVISOIRES.md §3.4.
/// </summary>
public class ResultSubmissionPullService : IResultSubmissionPull
{
    private readonly SyncSettingsStore _settingsStore;

    public ResultSubmissionPullService(SyncSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public bool IsConfigured => _settingsStore.Load().IsConfigured;

    public async Task<IReadOnlyList<ResultSubmissionDto>> GetPendingAsync(
        Guid tournamentId, CancellationToken ct = default)
    {
        var s = _settingsStore.Load();
        if (!s.IsConfigured) return Array.Empty<ResultSubmissionDto>();

        try
        {
            using var client = new TursoHttpClient(s.TursoUrl, s.TursoAuthToken);
            // The results come oldest first by SubmittedAt, and only rows whose ConsumedAt is
            // still null are returned.
            var rows = await client.QueryAsync(
                "SELECT Id, GameId, ProposedResult, SubmittedAt FROM ResultSubmissions " +
                "WHERE TournamentId = ? AND ConsumedAt IS NULL ORDER BY SubmittedAt",
                new object[] { tournamentId.ToString() }, ct);

            var list = new List<ResultSubmissionDto>();
            foreach (var r in rows)
            {
                // A row whose Id or GameId is not a valid GUID is skipped silently and never
                // marked, so it will be read again on every call.
                if (!Guid.TryParse(GetStr(r, "Id"), out var id)) continue;
                if (!Guid.TryParse(GetStr(r, "GameId"), out var gameId)) continue;
                // A missing or unparseable timestamp becomes the current UTC time. RoundtripKind
                // keeps whatever kind the string carries, with no relabelling to UTC.
                var submittedAt = DateTime.TryParse(
                    GetStr(r, "SubmittedAt"),
                    null,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var d) ? d : DateTime.UtcNow;
                list.Add(new ResultSubmissionDto(
                    Id: id,
                    GameId: gameId,
                    ProposedResult: (GameResult)GetInt(r, "ProposedResult"),
                    SubmittedAt: submittedAt));
            }
            return list;
        }
        catch
        {
            // Réseau coupé, clé invalide : aucune propositions importées cette fois-ci.
            return Array.Empty<ResultSubmissionDto>();
        }
    }

    /// <summary>
    /// This does not check that the row exists, so an unknown id simply updates nothing.
    /// </summary>
    public async Task MarkConsumedAsync(Guid submissionId, CancellationToken ct = default)
    {
        var s = _settingsStore.Load();
        if (!s.IsConfigured) return;
        try
        {
            using var client = new TursoHttpClient(s.TursoUrl, s.TursoAuthToken);
            await client.ExecuteAsync(
                "UPDATE ResultSubmissions SET ConsumedAt = ? WHERE Id = ?",
                new object[] { DateTime.UtcNow.ToString("o"), submissionId.ToString() }, ct);
        }
        catch
        {
            // Best-effort : si l'UPDATE échoue (Turso indisponible), la proposition
            // sera réimportée au prochain cycle.
        }
    }

    private static string GetStr(Dictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var v) && v is string s ? s : "";

    /// <summary>
    /// Unlike the other helpers, this one also parses numeric strings, so "2" gives 2. A value that
    /// cannot be read gives 0, which is then cast to GameResult as is.
    /// </summary>
    private static int GetInt(Dictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var v) && v is long l ? (int)l
            : row.TryGetValue(key, out var v2) && v2 is int i ? i
            : row.TryGetValue(key, out var v3) && v3 is double d ? (int)d
            : row.TryGetValue(key, out var v4) && v4 is string s && int.TryParse(s, out var p) ? p : 0;
}
