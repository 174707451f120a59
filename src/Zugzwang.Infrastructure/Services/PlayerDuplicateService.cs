using System.Globalization;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Infrastructure.Persistence;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Fiches joueurs en double (même nom, accents et casse ignorés) et fiches inutilisées (sans code
/// FFE/FIDE ni inscription). Un groupe est fusionnable quand ses fiches n'ont pas deux codes FIDE ou
/// deux codes FFE différents ; sinon ce sont des homonymes à vérifier à la main.
/// </summary>
public class PlayerDuplicateService : IPlayerDuplicateService
{
    private readonly IDbContextFactory<ZugzwangDbContext> _factory;

    public PlayerDuplicateService(IDbContextFactory<ZugzwangDbContext> factory) => _factory = factory;

    public async Task<DuplicateScanResult> ScanAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var players = await db.Players.AsNoTracking().ToListAsync(ct);
        var registrations = (await db.TournamentRegistrations.Select(r => r.PlayerId).ToListAsync(ct))
            .GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
        int Registrations(Player p) => registrations.GetValueOrDefault(p.Id);

        // Fiche de référence en tête : celle qui porte des codes, puis la plus inscrite, puis la plus ancienne.
        var groups = players.GroupBy(p => NameKey(p))
            .Where(g => g.Count() > 1)
            .Select(g => g.OrderByDescending(p => (p.FideId is null ? 0 : 1) + (p.NationalId is null ? 0 : 1))
                .ThenByDescending(Registrations).ThenBy(p => p.CreatedAt).ToList())
            .Select(fiches => new DuplicateGroup(fiches,
                fiches.Select(p => p.FideId).OfType<string>().Distinct().Count() <= 1
                && fiches.Select(p => p.NationalId).OfType<string>().Distinct().Count() <= 1))
            .ToList();
        var dead = players.Where(p => p.FideId is null && p.NationalId is null && Registrations(p) == 0)
            .Select(p => new DeadFiche(p)).ToList();
        return new DuplicateScanResult(groups, dead);
    }

    private static string NameKey(Player p)
    {
        var text = $"{p.LastName} {p.FirstName}".Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
        return string.Concat(text.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark));
    }

    /// <summary>
    /// Reporte les inscriptions des fiches fusionnées sur la fiche de référence (qui reprend leurs codes
    /// et date de naissance manquants), puis les supprime. Rien n'est fait si la fiche de référence est
    /// déjà inscrite dans un tournoi où l'est aussi une fiche fusionnée.
    /// </summary>
    public async Task<PlayerMergeResult> MergeAsync(Guid canonicalId, IReadOnlyList<Guid> mergedIds, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var canonical = await db.Players.FirstAsync(p => p.Id == canonicalId, ct);
        var merged = await db.Players.Where(p => mergedIds.Contains(p.Id)).ToListAsync(ct);
        var moving = await db.TournamentRegistrations.Where(r => mergedIds.Contains(r.PlayerId)).ToListAsync(ct);
        var canonicalTournaments = await db.TournamentRegistrations.Where(r => r.PlayerId == canonicalId)
            .Select(r => r.TournamentId).ToListAsync(ct);

        var clashes = moving.Select(r => r.TournamentId)
            .GroupBy(id => id).Where(g => g.Count() > 1 || canonicalTournaments.Contains(g.Key)).Select(g => g.Key).ToList();
        if (clashes.Count > 0)
        {
            var names = await db.Tournaments.Where(t => clashes.Contains(t.Id)).Select(t => t.Name).ToListAsync(ct);
            return PlayerMergeResult.Conflict(names);
        }

        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        foreach (var registration in moving)
            registration.PlayerId = canonicalId;
        db.Players.RemoveRange(merged);
        await db.SaveChangesAsync(ct);

        // Après la suppression : les index uniques acceptent alors les codes repris.
        foreach (var duplicate in merged)
        {
            canonical.FideId ??= duplicate.FideId;
            canonical.NationalId ??= duplicate.NationalId;
            if (canonical.BirthDate is null && duplicate.BirthDate is not null)
                (canonical.BirthDate, canonical.BirthDateIsYearOnly) = (duplicate.BirthDate, duplicate.BirthDateIsYearOnly);
        }
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return PlayerMergeResult.Ok(moving.Count, merged.Count);
    }

    public async Task<BulkMergeResult> MergeAllUnambiguousAsync(CancellationToken ct = default)
    {
        var scan = await ScanAsync(ct);
        int groups = 0, moved = 0, deleted = 0;
        var conflicts = new List<string>();
        foreach (var group in scan.Groups.Where(g => g.IsMergeable))
        {
            var result = await MergeAsync(group.Fiches[0].Id, group.Fiches.Skip(1).Select(p => p.Id).ToList(), ct);
            if (!result.Success)
            {
                conflicts.AddRange(result.ConflictTournaments);
                continue;
            }
            groups++;
            moved += result.RegistrationsMoved;
            deleted += result.PlayersDeleted;
        }
        return new BulkMergeResult(groups, moved, deleted, scan.Groups.Count(g => !g.IsMergeable), conflicts);
    }

    /// <summary>Supprime, parmi les fiches données, celles qui n'ont aucune inscription.</summary>
    public async Task<int> DeletePlayersAsync(IReadOnlyList<Guid> playerIds, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Players
            .Where(p => playerIds.Contains(p.Id) && !db.TournamentRegistrations.Any(r => r.PlayerId == p.Id))
            .ExecuteDeleteAsync(ct);
    }
}
