using Zugzwang.Application.DTOs;
using Zugzwang.Application.Models;

namespace Zugzwang.Application.Interfaces;

public interface IOnlineRegistrationService
{
    /// <summary>
    /// ConfirmAsync and ResendCodeAsync are keyed by the pending registration id, not by the
    /// tournament.
    /// </summary>
    Task<OnlineRegistrationSubmitResult> SubmitAsync(
        OnlineRegistrationSubmitInput input,
        string clientIp,
        string userAgent,
        CancellationToken ct = default);

    /// <summary>
    /// code is checked against the pending registration; this is the step between PendingEmail and
    /// Confirmed.
    /// </summary>
    Task<OnlineRegistrationConfirmResult> ConfirmAsync(
        Guid pendingId,
        string code,
        CancellationToken ct = default);

    /// <summary>
    /// False means no code was sent again.
    /// </summary>
    Task<bool> ResendCodeAsync(Guid pendingId, CancellationToken ct = default);

    /// <summary>
    /// Pending registrations confirmed and awaiting organizer acceptance.
    /// Returns empty list when online registration is disabled.
    /// </summary>
    Task<IReadOnlyList<PendingRegistrationDto>> GetConfirmedForTournamentAsync(
        Guid tournamentId, CancellationToken ct = default);
}
