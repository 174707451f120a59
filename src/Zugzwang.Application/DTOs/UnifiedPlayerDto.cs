namespace Zugzwang.Application.DTOs;

/// <summary>
/// DTO unifié pour la recherche de joueurs (FIDE ou FFE).
/// Mappe les résultats des deux services vers un format commun.
/// </summary>
public record UnifiedPlayerDto(
    string? FideId,
    string? FfeId,
    string? LastName,
    string? FirstName,
    string? Federation,
    string? Title,
    int? EloStandard,
    int? EloRapid,
    int? NationalRating,
    int? BirthYear,
    string? Club,
    string? Source,         // "FIDE" ou "FFE"
    string? ClubRef = null,
    string? LicenceType = null,
    string? Category = null,
    string? Competition = null,
    string? Gender = null
)
{
    public string? AgeCategory => Category;
}
