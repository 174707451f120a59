using Zugzwang.Application.DTOs;

namespace Zugzwang.Application.Interfaces;

public interface IPlayerDuplicateService
{
    /// <summary>
    /// Scanning only reports groups; players change only through MergeAsync,
    /// MergeAllUnambiguousAsync or DeletePlayersAsync.
    /// </summary>
    Task<DuplicateScanResult> ScanAsync(CancellationToken ct = default);
    /// <summary>
    /// canonicalId is the player that remains; mergedIds are the others of the group.
    /// </summary>
    Task<PlayerMergeResult> MergeAsync(Guid canonicalId, IReadOnlyList<Guid> mergedIds, CancellationToken ct = default);

    /// <summary>
    /// Run ScanAsync and merge every group where exactly one candidate is ambiguous.
    /// Groups with multiple ambiguous candidates are left for manual review.
    /// </summary>
    Task<BulkMergeResult> MergeAllUnambiguousAsync(CancellationToken ct = default);

    /// <summary>Hard-delete players that have no registrations, after verification.</summary>
    Task<int> DeletePlayersAsync(IReadOnlyList<Guid> playerIds, CancellationToken ct = default);
}
