using Zugzwang.Domain.Entities;
using Zugzwang.Application.DTOs;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// CalculateFee is synchronous and works on the passed tournament and player. By the stated
/// priority, a player who is both an FFE member and registering late is charged the FFE member fee.
/// </summary>
public interface IRegistrationFeeService
{
    /// <summary>
    /// Calculates the applicable fee for a player at a given date.
    /// Priority: FFE member fee > FIDE rated fee > Late fee > Base fee
    /// </summary>
    /// <returns>Tuple of (calculated amount, fee type description).
    /// Returns (0, "Paid") if AmountPaid >= applicable fee.
    /// Returns (0, "Exempt") if player is exempt.</returns>
    (decimal Amount, string FeeType) CalculateFee(Tournament tournament, Player player, DateOnly registrationDate);

    /// <summary>
    /// Recalculates fees for all registrations in a tournament.
    /// Called after setup changes or periodically.
    /// </summary>
    Task RecalculateAllFeesAsync(Guid tournamentId, CancellationToken ct = default);

    /// <summary>
    /// Projects the total prize pool gross from expected registration fees.
    /// </summary>
    Task<PrizePoolSummary> GetPrizePoolSummaryAsync(Guid tournamentId, CancellationToken ct = default);
}
