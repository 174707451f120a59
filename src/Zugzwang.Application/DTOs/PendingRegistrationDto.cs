/*
 * Carries one pending registration as a flat record. It holds the declared identity and Elo, the
 * Scraped-prefixed values kept beside them, and the status with its timestamps.
 */
using System;
using Zugzwang.Application.Models;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Application.DTOs;

/// <summary>
/// The record does no validation of its own, so every nullable field, such as ConfirmedAt or
/// RejectionReason, may arrive null.
/// </summary>
public record PendingRegistrationDto(
    Guid Id,
    Guid TournamentId,
    string Email,
    string LastName,
    string FirstName,
    string? FfeId,
    string? FideId,
    int? DeclaredElo,
    string? ScrapedFfeName,
    int? ScrapedFfeElo,
    int? ScrapedFfeEloRapid,
    string? ScrapedFideName,
    int? ScrapedFideStandard,
    int? ScrapedFideRapid,
    int? ScrapedFideBlitz,
    FideTitle? ScrapedFideTitle,
    string? ScrapedFederation,
    PendingRegistrationStatus Status,
    DateTime CreatedAt,
    DateTime? ConfirmedAt,
    DateTime? ImportedAt,
    string? RejectionReason);
