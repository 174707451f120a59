namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Resultado del backfill de fechas de nacimiento de jugadores.
/// </summary>
public sealed record BirthDateBackfillResult(
    int TotalProcessed,
    int Filled,
    int NotFoundOnFide);

/// <summary>
/// Reporte de progreso emitido por el backfill.
/// </summary>
public sealed record BirthDateBackfillProgress(
    int Processed,
    int Total,
    int Filled);

/// <summary>
/// Resultado de una sincronización completa de jugadores base con FFE y FIDE.
/// </summary>
public sealed record PlayerFfeSyncResult(
    int Processed,
    int FfeMatched,
    int FideRefreshed,
    int NotFoundOnFfe,
    int FieldsChanged);

/// <summary>
/// Reporte de progreso emitido por la sincronización FFE.
/// </summary>
public sealed record PlayerFfeSyncProgress(
    int Processed,
    int Total,
    string Phase,
    int FfeMatched,
    int FideRefreshed,
    int FieldsChanged);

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
