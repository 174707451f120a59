/*
 * Contract for reading a TRF tournament stream, either into a preview or into an import that
 * returns a Guid.
 */
namespace Zugzwang.Application.Interfaces;

public interface ITrfImportService
{
    Task<TrfImportPreview> PreviewAsync(Stream trfStream, CancellationToken ct = default);
    Task<Guid> ImportAsync(Stream trfStream, string createdByUserId, CancellationToken ct = default,
        TrfExternalMetadata? external = null,
        Domain.Enums.TournamentType? overrideType = null);
}
