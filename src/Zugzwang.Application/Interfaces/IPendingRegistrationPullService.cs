using Zugzwang.Application.DTOs;

namespace Zugzwang.Application.Interfaces;

public interface IPendingRegistrationPullService
{
    /// <summary>
    /// When false, GetConfirmedPendingAsync returns an empty list; read this to tell an
    /// unconfigured cloud from nothing pending.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Lists confirmed pending registrations of a tournament from Supabase.
    /// Returns empty list when the cloud is not configured.
    /// </summary>
    Task<IReadOnlyList<PendingRegistrationDto>> GetConfirmedPendingAsync(
        Guid tournamentId, CancellationToken ct = default);

    /// <summary>
    /// Imports confirmed pending registrations as Player + Registration (IsPaid = false) in SQLite,
    /// then marks them as Imported in Supabase. Returns count of imports.
    /// </summary>
    Task<PendingRegistrationImportResult> ImportAsync(
        Guid tournamentId, CancellationToken ct = default);
}
