/*
 * Holds the outcome of merging player records: one merge result built by its two factory methods,
 * and a tally for a bulk merge across several groups.
 */
namespace Zugzwang.Application.DTOs;

public sealed record PlayerMergeResult(
    bool Success,
    int RegistrationsMoved,
    int PlayersDeleted,
    IReadOnlyList<string> ConflictTournaments)
{
    public static PlayerMergeResult Ok(int registrationsMoved, int playersDeleted)
        => new(true, registrationsMoved, playersDeleted, Array.Empty<string>());

    /// <summary>
    /// A conflict reports zero registrations moved and zero players deleted, so a failed merge
    /// carries only the names of the clashing tournaments.
    /// </summary>
    public static PlayerMergeResult Conflict(IReadOnlyList<string> conflictTournaments)
        => new(false, 0, 0, conflictTournaments);
}

public sealed record BulkMergeResult(
    int GroupsMerged,
    int RegistrationsMoved,
    int PlayersDeleted,
    int AmbiguousGroupsSkipped,
    IReadOnlyList<string> ConflictTournaments);
