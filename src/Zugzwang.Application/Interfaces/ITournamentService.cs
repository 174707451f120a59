namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Service des tournois injecté par l'écran des rondes (RoundManager) ; aucun membre n'y est encore appelé.
/// </summary>
public interface ITournamentService;
