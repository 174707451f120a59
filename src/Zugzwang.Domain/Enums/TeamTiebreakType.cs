namespace Zugzwang.Domain.Enums;

/// <summary>Critère de départage du classement par équipes.</summary>
public enum TeamTiebreakType
{
    TeamScore = 0,
    Buchholz = 1,
    SonnebornBerger = 2,
    DirectEncounter = 3,
}
