using Zugzwang.Domain.Entities;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Service for importing participant lists from external CSV files.
/// </summary>
public interface ITournamentCsvImportService
{
    /// <summary>
    /// Scans a CSV file and returns an impact preview without saving any data.
    /// </summary>
    Task<TournamentCsvImportPreview> ScanAsync(Tournament tournament, string filePath);
}

public record TournamentCsvImportPreview(
    int TotalRows,
    int NewPlayers,
    int ExistingPlayers,
    int AlreadyRegistered,
    int InvalidRows,
    List<string> Warnings);
