using Zugzwang.Application.DTOs;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Orchestrates importing a tournament from an external website (Chess-Results, chess.events, FFE, …).
/// Pipeline: URL → scraper → ExternalTournamentSnapshot → TournamentTranslator → TrfModel → existing TRF/DB import.
/// </summary>
public interface IExternalTournamentImportService
{
    /// <summary>
    /// Downloads, parses and translates the document at url without writing to the DB.
    /// Returns a preview used by UI to ask the user about unratedPlayersMode (MissingScore vs ZeroPointZeroRound).
    /// </summary>
    Task<ExternalTournamentPreview> PreviewAsync(string url, CancellationToken ct = default);

    /// <summary>
    /// Full import: scrape, translate, persist to DB, record ExternalSource, return new tournament id.
    /// Extra categorical bonuses are added automatically based on source + unratedPlayersMode
    /// (e.g. Chess-Results → forfeit-any-round for tournaments with registered players).
    /// typeOverride (valeur distincte de Championship) remplace le TorunamentType détecté — utilisé quand
    /// l'utilisateur précise explicitement le type via la boîte de dialogue d'import URL.
    /// </summary>
    Task<Guid> ImportAsync(
        string url,
        string createdByUserId,
        CancellationToken ct = default,
        TournamentType? typeOverride = null);

    /// <summary>
    /// Re-downloads metadata + last-round pairings/results for an already-imported tournament.
    /// Used by "Synchroniser" button. Players list is touched only if external counts differ.
    /// </summary>
    Task RefreshAsync(Guid tournamentId, CancellationToken ct = default);
}
