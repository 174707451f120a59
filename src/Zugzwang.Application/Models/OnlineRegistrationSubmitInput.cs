/*
 * Carries one tournament registration submission, in which FfeId, FideId and DeclaredElo may be
 * null.
 */
namespace Zugzwang.Application.Models;

public record OnlineRegistrationSubmitInput(
    Guid TournamentId,
    string LastName,
    string FirstName,
    string? FfeId,
    string? FideId,
    int? DeclaredElo,
    string Email,
    string HoneypotValue
);
