namespace Zugzwang.Application.DTOs;

/// <summary>
/// Représente un club FFE.
/// </summary>
public record FfeClubDto(
    string?  ClubRef,
    string?  Name,
    string?  City,
    int?     MemberCount
);
