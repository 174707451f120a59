using Zugzwang.Domain.Entities;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Persistence of tournaments. The cloud-removal mark is a flag read at sync time, separate from
/// DeleteAsync, which removes the row itself.
/// </summary>
public interface ITournamentRepository
{
    Task<Tournament?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Use this when registrations, rounds or teams are needed. GetByIdAsync loads the tournament
    /// row alone, so those lists come back empty.
    /// </summary>
    Task<Tournament?> GetByIdWithAllDataAsync(Guid id, CancellationToken ct = default);
    Task<List<Tournament>> GetAllAsync(CancellationToken ct = default);
    Task AddAsync(Tournament tournament, CancellationToken ct = default);
    Task UpdateAsync(Tournament tournament, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>Marque un tournoi pour suppression cloud au prochain sync (ne purge pas immédiatement).</summary>
    Task MarkForCloudRemovalAsync(Guid tournamentId, CancellationToken ct = default);

    /// <summary>Retire la marque "supprimer du cloud" — utilisé quand on déclenche un import et qu'on veut annuler la suppression prévue.</summary>
    Task CancelCloudRemovalAsync(Guid tournamentId, CancellationToken ct = default);

    /// <summary>Liste des tournois marqués pour suppression cloud et pas encore purgés.</summary>
    Task<List<Guid>> GetPendingCloudRemovalsAsync(CancellationToken ct = default);

    /// <summary>Supprime un joueur d'un tournoi (registration uniquement, le joueur reste en base).</summary>
    Task DeleteRegistrationAsync(Guid registrationId, CancellationToken ct = default);

    /// <summary>Supprime des parties (celles qu'un site n'a plus, à la synchronisation d'un tournoi importé).</summary>
    Task DeleteGamesAsync(List<Guid> gameIds, CancellationToken ct = default);
}
