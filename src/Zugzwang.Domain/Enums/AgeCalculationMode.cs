namespace Zugzwang.Domain.Enums;

public enum AgeCalculationMode
{
    /// <summary>Âge à la date exacte du début du tournoi (style FFE).</summary>
    ExactDate = 0,
    /// <summary>Âge atteint dans l'année civile (style FIDE).</summary>
    CalendarYear = 1,
}
