/*
 * One ranked standings row that links a registration to its player, score and rating; the last
 * three fields may be left out.
 */
using Zugzwang.Domain.Enums;

namespace Zugzwang.Application.DTOs;

public record PlayerStanding(
    Guid RegistrationId,
    Guid PlayerId,
    int Rank,
    decimal Score,
    int TournamentElo,
    DateOnly? BirthDate,
    Gender Gender,
    FideTitle Title,
    decimal? Performance,
    double? DeltaElo = null,
    bool BirthDateIsYearOnly = false,
    string? AgeCategory = null);
