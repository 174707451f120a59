namespace Zugzwang.Application.DTOs;

/// <summary>FFE player record as received from the external FFE API / html-parser.</summary>
public record FfePlayerDto(
    string   FfeId,
    string   FullName,
    int?     Elo,
    string?  EloType,
    int?     EloRapid,
    string?  EloRapidType,
    int?     EloBlitz,
    string?  EloBlitzType,
    string?  Category,
    string?  Club,
    string?  LicenceType,
    string?  ClubRef  = null,
    string?  FideId   = null,
    int?     BirthYear = null);
