namespace Zugzwang.Application.DTOs;

/// <summary>FIDE player record as received from the external FIDE API.</summary>
public record FidePlayerDto(
    string  FideId,
    string  FullName,
    string? Federation,
    string? Title,
    int?    EloStandard,
    int?    EloRapid,
    int?    EloBlitz,
    int?    BirthYear,
    string? Gender);
