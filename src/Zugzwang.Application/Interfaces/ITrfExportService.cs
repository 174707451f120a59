/*
 * Exports a tournament as TRF to outputPath, with the city and chief arbiter supplied by the
 * caller.
 */
namespace Zugzwang.Application.Interfaces;

public interface ITrfExportService
{
    Task<string> ExportAsync(Guid tournamentId, string city, string chiefArbiter, string outputPath,
        CancellationToken ct = default);
}
