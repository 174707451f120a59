using Zugzwang.Domain.Entities;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// RefreshAsync uses the FIDE API, while the birth-date backfill stays cache-only. Ratings already
/// copied onto paired registrations stay frozen.
/// </summary>
public interface IPlayerEloRefreshService
{
    /// <summary>
    /// Refresh a single player's ELO from FIDE API.
    /// Updates player record and propagates to registrations of unpaired tournaments.
    /// </summary>
    Task<bool> RefreshAsync(Player player, CancellationToken ct = default);

    /// <summary>
    /// Backfill FideBirthDate for players whose FIDE ID is known but whose birth date
    /// is missing, using the cache-only public API (no network, no rate-limited client call).
    /// </summary>
    Task<BirthDateBackfillResult> BackfillMissingBirthDatesAsync(
        IProgress<BirthDateBackfillProgress>? progress = null,
        CancellationToken ct = default);
}
