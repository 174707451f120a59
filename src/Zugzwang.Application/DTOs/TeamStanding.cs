/*
 * Holds one team's row in a standings table, with its ranks, scores, tiebreaks and match results.
 */
namespace Zugzwang.Application.DTOs;

/// <summary>
/// IndividualPointsTotal and TeamSonnebornBerger are decimal, so they can hold fractional values,
/// while TeamScore and TeamBuchholz are whole numbers.
/// </summary>
public record TeamStanding(
    Guid TeamId,
    int Rank,
    int RankInCategory,
    string Name,
    string CategoryName,
    int AverageElo,
    int MatchesPlayed,
    int TeamScore,
    decimal IndividualPointsTotal,
    int TeamBuchholz,
    decimal TeamSonnebornBerger,
    int Wins,
    int Draws,
    int Losses
);
