namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Every check applies to the current authenticated user. The string overloads compare against the
/// given creator id, while the Guid overload first loads the tournament from the database.
/// GetCurrentUserIdAsync returns null when nobody is logged in.
/// </summary>
public interface ITournamentAuthorizationService
{
    /// <summary>
    /// Vérifie si l'utilisateur actuel peut créer un tournoi.
    /// </summary>
    Task<bool> CanCreateTournamentAsync();

    /// <summary>
    /// Vérifie si l'utilisateur actuel peut modifier/gérer un tournoi spécifique.
    /// </summary>
    /// <param name="createdByUserId">L'ID de l'utilisateur qui a créé le tournoi</param>
    Task<bool> CanManageTournamentAsync(string createdByUserId);

    /// <summary>
    /// Vérifie si l'utilisateur actuel peut modifier/gérer un tournoi spécifique en récupérant
    /// les informations du tournoi depuis la base de données.
    /// </summary>
    /// <param name="tournamentId">L'ID du tournoi</param>
    Task<bool> CanManageTournamentAsync(Guid tournamentId);

    /// <summary>
    /// Vérifie si l'utilisateur actuel peut supprimer un tournoi.
    /// </summary>
    /// <param name="createdByUserId">L'ID de l'utilisateur qui a créé le tournoi</param>
    Task<bool> CanDeleteTournamentAsync(string createdByUserId);

    /// <summary>
    /// Récupère l'ID de l'utilisateur actuellement authentifié.
    /// Retourne null si personne n'est connecté.
    /// </summary>
    Task<string?> GetCurrentUserIdAsync();

    /// <summary>
    /// Récupère le rôle de l'utilisateur actuellement authentifié.
    /// Retourne null si personne n'est connecté.
    /// </summary>
    Task<string?> GetCurrentUserRoleAsync();
}
