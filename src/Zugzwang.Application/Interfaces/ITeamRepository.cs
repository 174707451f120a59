using Zugzwang.Domain.Entities;

namespace Zugzwang.Application.Interfaces;

public interface ITeamRepository
{
    Task<Team?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Team membership lives on registrations and changes only through UpdateMembershipAsync, not
    /// by updating the Team.
    /// </summary>
    Task<List<Team>> GetByTournamentAsync(Guid tournamentId, CancellationToken ct = default);
    Task AddAsync(Team team, CancellationToken ct = default);
    Task UpdateAsync(Team team, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Updates TeamId and BoardNumber on registrations in one call.
    /// Provide null teamId to un-assign a player.
    /// </summary>
    Task UpdateMembershipAsync(
        IEnumerable<(Guid RegistrationId, Guid? TeamId, int? BoardNumber)> assignments,
        CancellationToken ct = default);
}
