namespace Zugzwang.Application.Interfaces;

/// <summary>
/// A false from TestConnectionAsync does not tell an unconfigured cloud from an unreachable one;
/// read IsConfigured to separate them.
/// </summary>
public interface ISyncService
{
    /// <summary>
    /// Whether cloud sync is configured (connection string present).
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Run a bidirectional sync for all unpaired tournaments.
    /// No-op if not configured.
    /// </summary>
    Task<SyncResult> SyncAsync(CancellationToken ct = default);

    /// <summary>
    /// Run a bidirectional sync for a single tournament.
    /// </summary>
    Task<SyncResult> SyncTournamentAsync(Guid tournamentId, CancellationToken ct = default);

    /// <summary>
    /// Quick test of the cloud connection. Returns false on unconfigured or network failure.
    /// </summary>
    Task<bool> TestConnectionAsync(CancellationToken ct = default);
}
