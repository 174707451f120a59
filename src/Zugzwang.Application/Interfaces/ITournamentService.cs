namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Service des tournois injecté par l'écran des rondes (RoundManager) et la page du tournoi.
/// </summary>
public interface ITournamentService
{
    /// <summary>
    /// Inscrit au tournoi les joueurs de la base donnés (ceux déjà inscrits sont ignorés), à la suite des
    /// numéros d'appariement, avec le classement de la cadence du tournoi. Renvoie le nombre d'inscriptions créées.
    /// </summary>
    Task<int> RegisterPlayersAsync(Guid tournamentId, IReadOnlyCollection<Guid> playerIds, CancellationToken ct = default);
}
