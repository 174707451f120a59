using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Application.Interfaces;

public interface IRoundService
{
    Task<RoundServiceResult> GeneratePairingsAsync(Guid tournamentId, CancellationToken ct = default);
    Task<RoundServiceResult> RecordResultAsync(Guid gameId, GameResult result, CancellationToken ct = default);
    Task<RoundServiceResult> CompleteRoundAsync(Guid roundId, CancellationToken ct = default);
    Task<RoundServiceResult> RequestByeAsync(Guid registrationId, int roundNumber, CancellationToken ct = default);
    Task<RoundServiceResult> CancelByeAsync(Guid registrationId, int roundNumber, CancellationToken ct = default);
    Task<RoundServiceResult> DeleteCurrentRoundAsync(Guid roundId, CancellationToken ct = default);

    /// <summary>
    /// Replaces the round's pairings with a manually-built set. The provided pairs are
    /// authoritative but other concerns are still applied:
    /// if <paramref name="byeRegistrationId"/> is set, that registration becomes the bye
    /// and is removed from the main pairings (so it does not also play a game).
    /// Existing games for the round are deleted; the round is left open.
    /// </summary>
    Task<RoundServiceResult> SaveManualPairingAsync(
        Guid roundId,
        IReadOnlyList<ManualPair> pairs,
        Guid? byeRegistrationId,
        CancellationToken ct = default);
}
