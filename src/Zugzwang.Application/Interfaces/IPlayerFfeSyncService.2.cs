namespace Zugzwang.Application.Interfaces;

public interface IPlayerFfeSyncService
{
    /// <summary>
    /// Re-synchronise les joueurs globaux liés à au ≥1 tournoi dont la DateOfBirth
    /// ou la NationalId (ffeId) est nulle, via fetch FFE par saison. ELO non touché.
    /// </summary>
    Task<PlayerFfeSyncResult> ResyncAllAsync(
        IProgress<PlayerFfeSyncProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>Nombre de joueurs candidats (à resynchroniser) : DateOfBirth == null || NationalId == null.</summary>
    Task<int> CountCandidatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Re-synchronise les joueurs d'un tournoi dont DateOfBirth ou NationalId est null
    /// via fetch FFE par saison. ELO non touché.
    /// </summary>
    Task<PlayerFfeSyncResult> ResyncTournamentAsync(
        Guid tournamentId,
        IProgress<PlayerFfeSyncProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>Nombre de joueurs candidats dans un tournoi : DateOfBirth == null || NationalId == null.</summary>
    Task<int> CountTournamentCandidatesAsync(Guid tournamentId, CancellationToken ct = default);
}
