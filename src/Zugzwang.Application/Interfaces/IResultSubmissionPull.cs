using Zugzwang.Application.DTOs;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Call MarkConsumedAsync once a submission is applied, otherwise the next GetPendingAsync returns
/// it again.
/// </summary>
public interface IResultSubmissionPull
{
    /// <summary>
    /// When false, reads return an empty list and MarkConsumedAsync does nothing.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Lists pending result submissions for a tournament from Supabase.
    /// Returns empty list when the cloud is not configured.
    /// </summary>
    Task<IReadOnlyList<ResultSubmissionDto>> GetPendingAsync(
        Guid tournamentId, CancellationToken ct = default);

    /// <summary>
    /// Marks a submission as consumed so it's not re-imported on the next pull.
    /// Silently no-op if the cloud is not configured.
    /// </summary>
    Task MarkConsumedAsync(Guid submissionId, CancellationToken ct = default);
}
