using Zugzwang.Domain.Entities;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Service for scanning and importing TRF16 files downloaded from external sources.
/// </summary>
public interface ITrfExternalService
{
    /// <summary>
    /// Scans a TRF16 file and returns an impact preview without saving any data.
    /// </summary>
    Task<TrfImportPreview> ScanTrfAsync(string filePath);
}

/// <summary>
/// Impact preview returned by ScanTrfAsync before any data is saved. City, ChiefArbiter and EndDate
/// are nullable, so a preview may lack them.
/// </summary>
public record TrfImportPreview(
    string TournamentName,
    string? City,
    string? ChiefArbiter,
    DateOnly StartDate,
    DateOnly? EndDate,
    int TotalRounds,
    int PlayerCount,
    int MatchedPlayers,
    int NewPlayers,
    int CompletedRounds,
    Zugzwang.Domain.Enums.TournamentType DetectedType);

/// <summary>
/// External metadata embedded in the TRF filename.
/// </summary>
public record TrfExternalMetadata(string Source, string Url, string ExternalId);
