using Zugzwang.Domain.Entities;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Rating changes on a Player reach only unpaired registrations, through
/// RefreshUnpairedRegistrationsEloAsync; paired ones keep their frozen values.
/// </summary>
public interface IPlayerRepository
{
    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    Task<Player?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<List<Player>> GetAllAsync(CancellationToken ct = default);
    Task<List<Player>> SearchAsync(string query, CancellationToken ct = default);
    Task AddAsync(Player player, CancellationToken ct = default);
    Task AddRangeAsync(IEnumerable<Player> players, CancellationToken ct = default);
    Task UpdateAsync(Player player, CancellationToken ct = default);
    /// <summary>
    /// Deletes by id with no registration check; IPlayerDuplicateService.DeletePlayersAsync is the
    /// path that verifies there are no registrations first.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Look up an existing player by FIDE ID or national ID (FFE licence).
    /// Returns null if neither identifier is set or no match is found.
    /// </summary>
    Task<Player?> FindDuplicateAsync(string? fideId, string? nationalId, Guid? excludePlayerId = null, CancellationToken ct = default);

    /// <summary>
    /// Refreshe FideRating/NationalRating/EloMissingFromFidePage sur les registrations
    /// encore pairing-pending (Bye not assigned only — les joueurs avec round persisté
    /// conservent leurs ELO figés pour reproductibilité du classement). Aussi rafraîchit Player.LastEloFetchAt.
    /// </summary>
    Task<int> RefreshUnpairedRegistrationsEloAsync(Guid playerId, CancellationToken ct = default);
}
