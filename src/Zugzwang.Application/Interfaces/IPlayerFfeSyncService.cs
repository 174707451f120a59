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
