/*
 * Wraps the FIDE site scraper with a Turso table, FideCache. A name search always goes to the site
 * and upserts every player it finds in one batch. An id lookup first reads a cached row fetched
 * within CacheDays, and only on a miss scrapes and upserts through FetchAsync. Refresh and count
 * methods use the same cutoff rule on FetchedAt.
 */
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Enums;
using Zugzwang.Turso;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Données FIDE gardées dans la table Turso « FideCache » : une fiche de moins de
/// <see cref="CacheDays"/> jours est lue dans la table, sinon relue sur le site FIDE et enregistrée ;
/// les recherches sur le site enregistrent aussi les joueurs trouvés.
/// </summary>
public class FideEnrichmentService(FideService scraping, TursoHttpClient turso) : IFideEnrichmentService
{
    private const int CacheDays = 30;

    /// <summary>
    /// Upsert's ten placeholders follow this column order; FromRow reads the columns back by name.
    /// </summary>
    private const string Columns =
        @"""FideId"", ""FullName"", ""Federation"", ""FideTitle"", ""EloStandard"", ""EloRapid"", ""EloBlitz"", ""BirthYear"", ""Gender"", ""FetchedAt""";

    public async Task<List<FidePlayerDto>> SearchByNameAsync(string query, CancellationToken ct = default)
    {
        var players = await scraping.SearchByNameAsync(query, ct);
        if (players.Count > 0)
            await turso.ExecuteBatchAsync(players.Select(Upsert), ct);
        return players;
    }

    public async Task<FidePlayerDto?> GetByFideIdAsync(string fideId, CancellationToken ct = default)
    {
        var rows = await turso.QueryAsync(
            $@"SELECT {Columns} FROM ""FideCache"" WHERE ""FideId"" = ? AND ""FetchedAt"" >= ?",
            new object[] { fideId.Trim(), Cutoff(CacheDays) }, ct);
        // A missing or outdated row triggers a site fetch, which stores the player when found; a
        // 404 on the site returns null and writes nothing.
        return rows.Count > 0 ? FromRow(rows[0]) : await FetchAsync(fideId.Trim(), ct);
    }

    public async Task<int> RefreshStalePlayersAsync(int maxAgeDays = 30, int batchSize = 50, CancellationToken ct = default)
    {
        // Oldest rows come first, with at most batchSize rows per call. The return value counts
        // only players the site actually returned, so a row that fails to fetch keeps its old
        // FetchedAt and is picked again next time.
        var rows = await turso.QueryAsync(
            @"SELECT ""FideId"" FROM ""FideCache"" WHERE ""FetchedAt"" < ? ORDER BY ""FetchedAt"" LIMIT ?",
            new object[] { Cutoff(maxAgeDays), batchSize }, ct);
        var refreshed = 0;
        foreach (var row in rows)
            if (await FetchAsync((string)row["FideId"]!, ct) is not null)
                refreshed++;
        return refreshed;
    }

    public async Task<int> GetCachedPlayerCountAsync(CancellationToken ct = default) =>
        Count(await turso.QueryAsync(@"SELECT COUNT(*) AS ""N"" FROM ""FideCache""", null, ct));

    public async Task<int> GetStalePlayerCountAsync(int maxAgeDays = 30, CancellationToken ct = default) =>
        Count(await turso.QueryAsync(@"SELECT COUNT(*) AS ""N"" FROM ""FideCache"" WHERE ""FetchedAt"" < ?",
            new object[] { Cutoff(maxAgeDays) }, ct));

    private async Task<FidePlayerDto?> FetchAsync(string fideId, CancellationToken ct)
    {
        var player = await scraping.GetByFideIdAsync(fideId, ct);
        if (player is not null)
        {
            var (sql, args) = Upsert(player);
            await turso.ExecuteAsync(sql, args, ct);
        }
        return player;
    }

    /// <summary>
    /// INSERT OR REPLACE rewrites the whole row, including a fresh FetchedAt, whenever it conflicts
    /// with an existing key. Titles are parsed case-insensitively, and unknown text is stored as
    /// None. Gender is stored as Male for M, Female for F and Unknown for anything else.
    /// </summary>
    private static (string sql, object[]? args) Upsert(FidePlayerDto p) =>
        ($@"INSERT OR REPLACE INTO ""FideCache"" ({Columns}) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
         new object[]
         {
             p.FideId, p.FullName, p.Federation,
             Enum.TryParse<FideTitle>(p.Title, true, out var title) ? (int)title : (int)FideTitle.None,
             p.EloStandard, p.EloRapid, p.EloBlitz, p.BirthYear,
             (int)(p.Gender switch { "M" => Gender.Male, "F" => Gender.Female, _ => Gender.Unknown }),
             DateTime.UtcNow,
         });

    private static FidePlayerDto FromRow(Dictionary<string, object?> r)
    {
        // Turso returns integers as long; any other value, including null, reads as null.
        int? Int(string column) => r[column] is long v ? (int)v : null;
        var title = (FideTitle)(Int("FideTitle") ?? (int)FideTitle.None);
        return new FidePlayerDto(
            (string)r["FideId"]!, r["FullName"] as string ?? "", r["Federation"] as string,
            title == FideTitle.None ? null : title.ToString(),
            Int("EloStandard"), Int("EloRapid"), Int("EloBlitz"), Int("BirthYear"),
            (Gender)(Int("Gender") ?? 0) switch { Gender.Male => "M", Gender.Female => "F", _ => null });
    }

    /// <summary>
    /// The cutoff is now minus the given number of days, formatted as an ISO 8601 round-trip
    /// string.
    /// </summary>
    private static string Cutoff(int days) => DateTime.UtcNow.AddDays(-days).ToString("o");

    /// <summary>
    /// The COUNT(*) column is aliased N and comes back as a long.
    /// </summary>
    private static int Count(List<Dictionary<string, object?>> rows) => rows.Count > 0 ? (int)(long)rows[0]["N"]! : 0;
}
