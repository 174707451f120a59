using Zugzwang.Application.DTOs;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Scraper for a public tournament website (Chess-Results, chess.events, FFE, Swiss-Manager plain HTML, …).
/// Returns an ExternalTournamentSnapshot which is source-agnostic; the translator then converts it to TRF.
/// </summary>
public interface IExternalTournamentScraper
{
    /// <summary>Short identifier stored in Tournament.ExternalSource (e.g. "chess-results", "chess.events", "ffe", "swiss-manager").</summary>
    string SourceName { get; }

    /// <summary>True if this scraper can handle the given URL (cheap property-based check, no network).</summary>
    bool CanHandle(Uri url);

    /// <summary>Extract the tournament id used on the source site (Chess-Results tournamentId, chess.events UUID…).</summary>
    string ExtractExternalId(Uri url);

    /// <summary>Download and parse the tournament. Network-bound.</summary>
    Task<ExternalTournamentSnapshot> FetchAsync(Uri url, CancellationToken ct = default);
}
