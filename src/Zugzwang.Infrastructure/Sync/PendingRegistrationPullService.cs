/*
 * Pulls confirmed online registrations for one tournament from the remote Turso table and turns
 * them into local players and tournament registrations. GetConfirmedPendingAsync only reads and
 * maps rows through QueryConfirmedAsync and turns any failure into an empty list. ImportAsync
 * reads the same rows, then handles each one in turn: it finds or creates a Player through the
 * player repository, inserts a TournamentRegistration in its own fresh context, and writes back to
 * the remote row through TryMarkImportedAsync or TryMarkRejectedAsync. Both public methods load
 * the settings on every call and return an empty result when the store is not configured.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Models;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Persistence;

namespace Zugzwang.Infrastructure.Sync;

/// <summary>
/// Lit la table Turso "PendingRegistrations" et écrit dans la base locale pour les
/// lignes <c>Status = Confirmed</c>. Le nom est un héritage (utilisé aussi en public
/// pour afficher la file en attente), ce service ne concerne que la voie Admin.
///
/// Cf. Features/SPEC_INSCRIPTIONS_PROVISOIRES.md §3.3.
/// </summary>
public class PendingRegistrationPullService : IPendingRegistrationPullService
{
    /// <summary>
    /// The settings are read through Load on each call instead of being kept in a field, so new
    /// Turso credentials apply to the next call without rebuilding the service.
    /// </summary>
    private readonly SyncSettingsStore _settingsStore;
    private readonly IDbContextFactory<ZugzwangDbContext> _factory;
    private readonly IPlayerRepository _players;
    private readonly ILogger<PendingRegistrationPullService> _logger;

    public PendingRegistrationPullService(
        SyncSettingsStore settingsStore,
        IDbContextFactory<ZugzwangDbContext> factory,
        IPlayerRepository players,
        ILogger<PendingRegistrationPullService> logger)
    {
        _settingsStore = settingsStore;
        _factory = factory;
        _players = players;
        _logger = logger;
    }

    public bool IsConfigured => _settingsStore.Load().IsConfigured;

    /// <summary>
    /// This is a read-only preview that writes nothing locally or remotely. Any exception,
    /// including one from building the client, is logged as a warning and becomes an empty list, so
    /// a caller cannot tell "no confirmed rows" from "remote unreachable".
    /// </summary>
    public async Task<IReadOnlyList<PendingRegistrationDto>> GetConfirmedPendingAsync(
        Guid tournamentId, CancellationToken ct = default)
    {
        var s = _settingsStore.Load();
        if (!s.IsConfigured) return Array.Empty<PendingRegistrationDto>();

        try
        {
            using var client = new Zugzwang.Turso.TursoHttpClient(s.TursoUrl, s.TursoAuthToken);
            return await QueryConfirmedAsync(client, tournamentId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[PendingPull] Lecture des inscriptions en ligne echouee (tournoi {TournamentId})",
                tournamentId);
            return Array.Empty<PendingRegistrationDto>();
        }
    }

    /// <summary>
    /// A read failure returns a result with one error and the Turso message. No rows returns Empty.
    /// Otherwise the counts of imported, duplicate and failed rows are returned, and failed rows
    /// carry a per-player message.
    /// </summary>
    public async Task<PendingRegistrationImportResult> ImportAsync(
        Guid tournamentId, CancellationToken ct = default)
    {
        var s = _settingsStore.Load();
        if (!s.IsConfigured) return PendingRegistrationImportResult.Empty;

        // The client is created outside any try, so a failure to build it reaches the caller. The
        // same client is used both for the read and for every acknowledgement below.
        using var client = new Zugzwang.Turso.TursoHttpClient(s.TursoUrl, s.TursoAuthToken);

        IReadOnlyList<PendingRegistrationDto> pendings;
        try
        {
            pendings = await QueryConfirmedAsync(client, tournamentId, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PendingPull] Pull confirmees echoue (tournoi {TournamentId})", tournamentId);
            return new PendingRegistrationImportResult(0, 0, 0, 1,
                new[] { "Lecture Turso impossible : " + ex.Message });
        }

        if (pendings.Count == 0)
            return PendingRegistrationImportResult.Empty;

        // This context loads the tournament and its registrations only to read TournamentType and
        // to compute pairing numbers. The registrations themselves are inserted through fresh
        // contexts further down.
        using var ctx = _factory.CreateDbContext();
        var tournament = await ctx.Tournaments
            .Include(t => t.Registrations)
            .FirstOrDefaultAsync(t => t.Id == tournamentId, ct);

        if (tournament is null)
        {
            // Tournoi absent localement : on acquitte tout de suite pour ne pas re-essayer.
            foreach (var p in pendings)
                await TryMarkRejectedAsync(client, p.Id, "Tournoi inexistant sur ce poste", ct);
            // Every row is reported in the error count, even though none was attempted
            // individually.
            return new PendingRegistrationImportResult(0, 0, 0, pendings.Count,
                new[] { "Tournoi introuvable dans la base locale — aucune inscription importee." });
        }

        int imported = 0, skippedDuplicate = 0, errors = 0;
        var errorMessages = new List<string>();
        // Numbers continue after the highest existing one. For example, existing pairing numbers
        // 1, 2 and 5 give 6, and the imported rows then receive 6, 7, 8 in ConfirmedAt order. The
        // counter works from the snapshot loaded above and is never reread.
        int nextPairing = tournament.Registrations.Count == 0
            ? 1
            : tournament.Registrations.Max(r => r.PairingNumber) + 1;

        foreach (var pending in pendings)
        {
            // This call sits outside the per-row try, so cancellation leaves the loop by throwing
            // to the caller. Rows already saved and marked stay as they are.
            ct.ThrowIfCancellationRequested();
            try
            {
                // 1) Trouver ou créer le joueur
                var player = await _players.FindDuplicateAsync(pending.FideId, pending.FfeId, null, ct);
                if (player is null)
                {
                    // Federation example: ScrapedFederation null and a non-blank FfeId give "FRA".
                    // If both are null or blank, the federation is null.
                    player = new Player
                    {
                        Id = Guid.NewGuid(),
                        LastName = pending.LastName,
                        FirstName = pending.FirstName,
                        FideId = NormalizeExternalId(pending.FideId),
                        NationalId = NormalizeExternalId(pending.FfeId),
                        // Fédération scrapée, sinon FRA dès qu'un identifiant FFE est fourni.
                        Federation = pending.ScrapedFederation ?? (string.IsNullOrWhiteSpace(pending.FfeId) ? null : "FRA"),
                        // Classements obtenus du scraping à la saisie : évite d'abord
                        // un joueur sans classement (faussant le pairage suisse), puis
                        // un enrichissement fédéral qui passe par-dessus la saisie.
                        EloStandard = pending.ScrapedFideStandard,
                        EloRapid = pending.ScrapedFideRapid,
                        EloBlitz = pending.ScrapedFideBlitz,
                        // La base FFE fournit Cat. + Elo.
                        NationalRating = pending.ScrapedFfeElo,
                        FideTitle = pending.ScrapedFideTitle ?? FideTitle.None,
                        Email = pending.Email,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow,
                    };
                    // The new player goes through the repository, which is separate from the
                    // context used below for the registration.
                    await _players.AddAsync(player, ct);
                }

                // 2) Inscription (re-vérification juste avant l'écriture)
                // Contexte frais à CHAQUE inscription en importée : un même tracé
                // s'est déjà produit en prod. SaveChangesAsync remet alors l'état
                // des entités de navigation acceptées (Player, Tournament) à
                // Unchanged APRÈS l'INSERT de l'inscription, ce qui fait ensuite
                // échouer SaveChanges sur la contrainte de clé étrangère
                // (FK_TournamentRegistrations_Tournaments_TournamentId) avec
                // DbUpdateException. Un contexte neuf par inscription annule cet
                // état : chaque AddAsync est alors traité comme une insertion
                // franche.
                using (var freshCtx = _factory.CreateDbContext())
                {
                    // The check queries the database, not the tournament.Registrations snapshot,
                    // so a registration saved earlier in this same loop is seen. If two pending
                    // rows resolve to the same player, the second is counted as a duplicate.
                    var dup = await freshCtx.Set<TournamentRegistration>()
                        .AnyAsync(r => r.TournamentId == tournamentId && r.PlayerId == player.Id, ct);
                    if (dup)
                    {
                        skippedDuplicate++;
                        // A duplicate is still acknowledged remotely, so the ImportedAt filter
                        // stops it from being pulled again.
                        await TryMarkImportedAsync(client, pending.Id, ct);
                        continue;
                    }

                    // 3) Classement EFFECTIF à la saisie : pour un tournoi
                    //    rapide/blitz, partir du classement STANDARD de l'inscrit (saisi par
                    //    l'admin ou importé FIDE) et ne le remplacer que si l'inscrit a
                    //    réellement un classement rapide/blitz — jamais le classement FFE
                    //    (standard) à sa place.
                    var eloAtReg = pending.ScrapedFideStandard ?? pending.ScrapedFfeElo
                                   ?? pending.DeclaredElo;
                    // Worked example: a Rapid tournament with ScrapedFideStandard 1800,
                    // ScrapedFideRapid null and ScrapedFfeEloRapid 1750 gives 1750. A Blitz
                    // tournament with ScrapedFideBlitz null keeps 1800. Any other type keeps the
                    // standard chain, and if every source is null the value is null.
                    if (tournament.TournamentType == TournamentType.Rapid)
                        eloAtReg = pending.ScrapedFideRapid ?? pending.ScrapedFfeEloRapid ?? eloAtReg;
                    else if (tournament.TournamentType == TournamentType.Blitz)
                        eloAtReg = pending.ScrapedFideBlitz ?? eloAtReg;

                    // The pairing number is taken as soon as this object is built. If
                    // SaveChangesAsync then fails, that number is used up and leaves a gap.
                    var reg = new TournamentRegistration
                    {
                        Id = Guid.NewGuid(),
                        TournamentId = tournamentId,
                        PlayerId = player.Id,
                        PairingNumber = nextPairing++,
                        EloAtRegistration = eloAtReg,
                        NationalRatingAtRegistration = pending.ScrapedFfeElo,
                        TitleAtRegistration = pending.ScrapedFideTitle ?? Domain.Enums.FideTitle.None,
                        Status = RegistrationStatus.Active,
                        IsPaid = false,
                        IsCheckedIn = false,
                        RegisteredAt = DateTime.UtcNow,
                    };
                    freshCtx.Set<TournamentRegistration>().Add(reg);
                    // The local save happens before the remote mark, so a row is never
                    // acknowledged unless its registration exists locally.
                    await freshCtx.SaveChangesAsync(ct);
                    // TryMarkImportedAsync swallows its own errors, so the row counts as imported
                    // even when the remote update fails. That row stays eligible and will reach
                    // the duplicate check on a later import.
                    await TryMarkImportedAsync(client, pending.Id, ct);
                    imported++;
                }
            }
            catch (Exception ex)
            {
                // A failed row is counted and described, and the loop goes on to the next one. Its
                // remote row is not marked, so it comes back on the next import.
                errors++;
                errorMessages.Add($"{pending.LastName} {pending.FirstName} : {ex.Message}");
                _logger.LogError(ex, "[PendingPull] Import pending {PendingId} echoue", pending.Id);
            }
        }

        _logger.LogInformation(
            "[PendingPull] Tournoi {TournamentId} : {Imported} importes, {Duplicates} doublons, {Errors} erreurs",
            tournamentId, imported, skippedDuplicate, errors);

        // The second count is always 0 on this path.
        return new PendingRegistrationImportResult(imported, 0, skippedDuplicate, errors, errorMessages);
    }

    /// <summary>
    /// The query selects rows for this tournament that match the status filter and still have a
    /// null ImportedAt, oldest ConfirmedAt first, and that order drives the pairing numbers.
    /// Guid.Parse throws on a malformed Id, which fails the whole query for the caller to catch. A
    /// CreatedAt that cannot be parsed falls back to the current time.
    /// </summary>
    private static async Task<IReadOnlyList<PendingRegistrationDto>> QueryConfirmedAsync(
        Zugzwang.Turso.TursoHttpClient client, Guid tournamentId, CancellationToken ct)
    {
        var rows = await client.QueryAsync(
            "SELECT \"Id\",\"TournamentId\",\"Email\",\"LastName\",\"FirstName\",\"FfeId\",\"FideId\",\"DeclaredElo\"," +
            "\"ScrapedFfeName\",\"ScrapedFfeElo\",\"ScrapedFfeEloRapid\",\"ScrapedFideName\"," +
            "\"ScrapedFideStandard\",\"ScrapedFideRapid\",\"ScrapedFideBlitz\",\"ScrapedFideTitle\"," +
            "\"ScrapedFederation\",\"Status\",\"CreatedAt\",\"ConfirmedAt\",\"ImportedAt\",\"RejectionReason\" " +
            "FROM \"PendingRegistrations\" WHERE \"TournamentId\" = ? AND \"Status\" = 1 " +
            "AND \"ImportedAt\" IS NULL ORDER BY \"ConfirmedAt\" ASC",
            new object[] { tournamentId.ToString() }, ct);

        return rows.Select(r => new PendingRegistrationDto(
            Id: Guid.Parse(GetStr(r, "Id")),
            TournamentId: Guid.Parse(GetStr(r, "TournamentId")),
            Email: GetStr(r, "Email"),
            LastName: GetStr(r, "LastName"),
            FirstName: GetStr(r, "FirstName"),
            FfeId: GetStrOrNull(r, "FfeId"),
            FideId: GetStrOrNull(r, "FideId"),
            DeclaredElo: GetIntOrNull(r, "DeclaredElo"),
            ScrapedFfeName: GetStrOrNull(r, "ScrapedFfeName"),
            ScrapedFfeElo: GetIntOrNull(r, "ScrapedFfeElo"),
            ScrapedFfeEloRapid: GetIntOrNull(r, "ScrapedFfeEloRapid"),
            ScrapedFideName: GetStrOrNull(r, "ScrapedFideName"),
            ScrapedFideStandard: GetIntOrNull(r, "ScrapedFideStandard"),
            ScrapedFideRapid: GetIntOrNull(r, "ScrapedFideRapid"),
            ScrapedFideBlitz: GetIntOrNull(r, "ScrapedFideBlitz"),
            ScrapedFideTitle: GetIntOrNull(r, "ScrapedFideTitle") is { } t
                ? (Domain.Enums.FideTitle)t : null,
            ScrapedFederation: GetStrOrNull(r, "ScrapedFederation"),
            Status: (PendingRegistrationStatus)GetInt(r, "Status"),
            CreatedAt: ParseDate(GetStr(r, "CreatedAt")) ?? DateTime.UtcNow,
            ConfirmedAt: ParseDate(GetStrOrNull(r, "ConfirmedAt")),
            ImportedAt: ParseDate(GetStrOrNull(r, "ImportedAt")),
            RejectionReason: GetStrOrNull(r, "RejectionReason"))).ToList();
    }

    /// <summary>
    /// This sets Status to 2 and stamps ImportedAt with a round-trip ("o") UTC timestamp, which
    /// takes the row out of QueryConfirmedAsync's ImportedAt filter. Failures are only logged.
    /// </summary>
    private async Task TryMarkImportedAsync(Zugzwang.Turso.TursoHttpClient client, Guid pendingId, CancellationToken ct)
    {
        try
        {
            await client.ExecuteAsync(
                "UPDATE \"PendingRegistrations\" SET \"Status\" = 2, \"ImportedAt\" = ? WHERE \"Id\" = ?",
                new object[] { DateTime.UtcNow.ToString("o"), pendingId.ToString() }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PendingPull] Marquage ImportedAt echoue pour {PendingId}", pendingId);
        }
    }

    /// <summary>
    /// This sets Status to 3 and stores the reason but leaves ImportedAt null, so only the Status
    /// filter keeps the row out of later queries. Failures are only logged.
    /// </summary>
    private async Task TryMarkRejectedAsync(Zugzwang.Turso.TursoHttpClient client, Guid pendingId, string reason, CancellationToken ct)
    {
        try
        {
            await client.ExecuteAsync(
                "UPDATE \"PendingRegistrations\" SET \"Status\" = 3, \"RejectionReason\" = ? WHERE \"Id\" = ?",
                new object[] { reason, pendingId.ToString() }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[PendingPull] Marquage Rejected echoue pour {PendingId}", pendingId);
        }
    }

    /// <summary>
    /// Null, empty or unparseable input gives null. RoundtripKind keeps a trailing zone marker, and
    /// SpecifyKind then labels the parsed value UTC without converting it.
    /// </summary>
    private static DateTime? ParseDate(string? s)
        => DateTime.TryParse(s, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : null;

    /// <summary>
    /// An absent key or a non-string value gives "", which makes the Guid.Parse calls above throw.
    /// </summary>
    private static string GetStr(Dictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var v) && v is string s ? s : "";

    /// <summary>
    /// Like GetStr, but an empty string also becomes null, so an empty optional column reads as
    /// missing.
    /// </summary>
    private static string? GetStrOrNull(Dictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var v) && v is string s && !string.IsNullOrEmpty(s) ? s : null;

    /// <summary>
    /// This accepts long, int or double, with a double truncated (3.9 gives 3). Anything else,
    /// strings included, gives 0.
    /// </summary>
    private static int GetInt(Dictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var v) && v is long l ? (int)l
            : row.TryGetValue(key, out var v2) && v2 is int i ? i
            : row.TryGetValue(key, out var v3) && v3 is double d ? (int)d
            : 0;

    /// <summary>
    /// This uses the same conversions as GetInt but returns null instead of 0, so an absent rating
    /// stays distinct from a rating of zero.
    /// </summary>
    private static int? GetIntOrNull(Dictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var v) && v is long l ? (int)l
            : row.TryGetValue(key, out var v2) && v2 is int i ? i
            : row.TryGetValue(key, out var v3) && v3 is double d ? (int)d
            : null;

    /// <summary>Normalise un identifiant externe : null si vide. Sinon : trim + uppercase invariant.</summary>
    private static string? NormalizeExternalId(string? s)
        => string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToUpperInvariant();
}
