namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Extended FIDE service with local player management and cache refresh.
/// </summary>
public interface IFideEnrichmentService : IFideService
{
    /// <summary>
    /// Refresh stale players from FIDE API.
    /// Players not updated in the last <paramref name="maxAgeDays"/> days are refreshed.
    /// </summary>
    Task<int> RefreshStalePlayersAsync(int maxAgeDays = 30, int batchSize = 50, CancellationToken ct = default);

    /// <summary>Get count of cached FIDE players for progress reporting.</summary>
    Task<int> GetCachedPlayerCountAsync(CancellationToken ct = default);

    /// <summary>Get count of stale players needing refresh.</summary>
    Task<int> GetStalePlayerCountAsync(int maxAgeDays = 30, CancellationToken ct = default);
}
