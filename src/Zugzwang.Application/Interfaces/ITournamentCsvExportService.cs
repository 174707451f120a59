namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Only the player list is exported; pairings and results are not part of this CSV.
/// </summary>
public interface ITournamentCsvExportService
{
    /// <summary>Exports the player list of a tournament to a XFChess-compatible CSV file.</summary>
    Task<string> ExportPlayersAsync(Guid tournamentId, string outputPath, CancellationToken ct = default);
}
