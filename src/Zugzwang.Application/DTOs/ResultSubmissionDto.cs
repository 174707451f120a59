using Zugzwang.Domain.Enums;

namespace Zugzwang.Application.DTOs;

/// <summary>
/// DTO représentant une soumission de résultat à valider.
/// </summary>
public record ResultSubmissionDto(
    Guid Id,
    Guid GameId,
    GameResult ProposedResult,
    DateTime SubmittedAt
);
