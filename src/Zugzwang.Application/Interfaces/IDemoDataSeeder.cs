namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Service capable de peupler l'application avec un tournoi de démonstration.
/// </summary>
public interface IDemoDataSeeder
{
    /// <summary>
    /// Crée un tournoi fictif complet (clubs, catégories, équipes, joueurs, rondes avec résultats).
    /// </summary>
    /// <returns>L'identifiant du tournoi créé.</returns>
    Task<Guid> SeedDemoTournamentAsync(CancellationToken ct = default);
}
