namespace Zugzwang.Domain.Enums;

/// <summary>Critère de départage individuel.</summary>
public enum TiebreakType
{
    Buchholz = 0,
    BuchholzCut1 = 1,
    MedianBuchholz = 2,
    SonnebornBerger = 3,
    Cumulative = 4,
    Wins = 5,
    AverageRatingOfOpponents = 6,
    DirectEncounter = 7,
    PerformanceRating = 8,
    /// <summary>Elo du joueur retenu pour le tournoi.</summary>
    Rating = 9,
}
