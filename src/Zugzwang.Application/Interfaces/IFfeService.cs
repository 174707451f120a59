using Zugzwang.Application.DTOs;
using Zugzwang.Domain.Entities;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// FFE licence lookups. List methods return non-nullable lists, while GetByFfeIdAsync is the only
/// lookup declared nullable. Match GetPlayersByLicencesAsync results back by licence, since the
/// list may be shorter than the input.
/// </summary>
public interface IFfeService
{
    /// <summary>Recherche un joueur par nom (Liste des licenciés via data.ffechecs.fr).</summary>
    Task<List<FfePlayerDto>> SearchByNameAsync(string lastName, string firstName = "", CancellationToken ct = default);

    /// <summary>Récupère un joueur par numéro FFE.</summary>
    Task<FfePlayerDto?> GetByFfeIdAsync(string ffeId, CancellationToken ct = default);

    /// <summary>Récupère tous les licenciés d'un club (par club_ref ou code d'affiliation).</summary>
    Task<List<FfePlayerDto>> GetPlayersByClubAsync(string clubRef, CancellationToken ct = default);

    /// <summary>Récupère une liste de licenciés par leurs numéros de licence (résultat potentiellement partiel).</summary>
    Task<List<FfePlayerDto>> GetPlayersByLicencesAsync(
        IReadOnlyCollection<string> licences,
        CancellationToken ct = default);

    /// <summary>Recherche des clubs par nom (autocomplétion club.ref côté UI d'inscription organisateur).</summary>
    Task<List<FfeClubDto>> SearchClubsAsync(string clubName, CancellationToken ct = default);
}
