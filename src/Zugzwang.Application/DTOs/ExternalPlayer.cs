/*
 * Immutable record of one imported player; start rank and names are required, and every other
 * field defaults to null, None, Unknown or false.
 */
using Zugzwang.Domain.Enums;

namespace Zugzwang.Application.DTOs;

public record ExternalPlayer(
    int StartRank,
    string LastName,
    string FirstName,
    string? FideId = null,
    string? NationalId = null,
    string? Federation = null,
    int? Elo = null,
    FideTitle Title = FideTitle.None,
    Gender Gender = Gender.Unknown,
    DateOnly? BirthDate = null,
    bool BirthDateIsYearOnly = false);
