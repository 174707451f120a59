using Zugzwang.Domain.Enums;

namespace Zugzwang.Application.DTOs;

/// <summary>
/// Normalised snapshot of a tournament from an external source (chess-results.com, FIDE, upload…).
/// The caller handles HTTP transport; this class carries the already-fetched bytes.
/// </summary>
public record ExternalTournamentSnapshot
{
    public required string Source { get; init; }
    public required string Url { get; init; }
    public required string ExternalId { get; init; }
    public required string Name { get; init; }
    public string? City { get; init; }
    public string? ChiefArbiter { get; init; }
    public DateOnly StartDate { get; init; }
    public DateOnly? EndDate { get; init; }
    public int TotalRounds { get; init; }
    public PairingSystemType PairingSystem { get; init; } = PairingSystemType.Dutch;
    public TournamentType TournamentType { get; init; } = TournamentType.Standard;
    public int TimeControlMinutes { get; init; } = 90;
    public int TimeControlIncrement { get; init; } = 30;
    public IReadOnlyList<ExternalPlayer> Players { get; init; } = [];
    public IReadOnlyList<ExternalRound> Rounds { get; init; } = [];

    /// <summary>Present only for trfx-based adapters (ChessResults). Null otherwise.</summary>
    public Stream? TrfStream { get; init; }
}

/// <summary>
/// Lightweight preview shown before the organizer commits to a full pull.
/// </summary>
public record ExternalTournamentPreview(
    string Source,
    string Url,
    string ExternalId,
    string Name,
    string? City,
    DateOnly StartDate,
    DateOnly? EndDate,
    int PlayerCount,
    int MatchedPlayers,
    int NewPlayers,
    int TotalRounds,
    int CompletedRounds,
    Guid? ExistingTournamentId,
    DateTime? ExistingLastSyncAt,
    TournamentType DetectedType);
