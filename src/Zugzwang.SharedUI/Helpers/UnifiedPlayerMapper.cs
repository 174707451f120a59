using Zugzwang.Application.DTOs;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.SharedUI.Helpers;

/// <summary>Joueur local créé à partir d'un résultat de la recherche FFE / FIDE.</summary>
public static class UnifiedPlayerMapper
{
    public static Player ToPlayer(UnifiedPlayerDto dto) => new()
    {
        LastName = dto.LastName?.Trim() ?? "",
        FirstName = dto.FirstName?.Trim() ?? "",
        FideId = string.IsNullOrWhiteSpace(dto.FideId) ? null : dto.FideId.Trim(),
        NationalId = string.IsNullOrWhiteSpace(dto.FfeId) ? null : dto.FfeId.Trim(),
        Federation = dto.Federation?.ToUpperInvariant(),
        // Jamais d'ELO nul ou zéro : un joueur non classé reste sans classement.
        EloStandard = dto.EloStandard is > 0 ? dto.EloStandard : null,
        EloRapid = dto.EloRapid is > 0 ? dto.EloRapid : null,
        NationalRating = dto.NationalRating is > 0 ? dto.NationalRating : null,
        FideTitle = Enum.TryParse<FideTitle>(dto.Title, true, out var title) ? title : FideTitle.None,
        Gender = dto.Gender switch { "F" => Gender.Female, "M" => Gender.Male, _ => Gender.Unknown },
        // La FIDE ne donne que l'année de naissance : 1er janvier, marqué « année seule ».
        BirthDate = dto.BirthYear is > 1900 ? new DateOnly(dto.BirthYear.Value, 1, 1) : null,
        BirthDateIsYearOnly = dto.BirthYear is > 1900,
        Club = dto.Club,
        LicenceType = dto.LicenceType,
        AgeCategory = dto.AgeCategory,
    };
}
