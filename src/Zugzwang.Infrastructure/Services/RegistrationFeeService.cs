using Microsoft.EntityFrameworkCore;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Persistence;

namespace Zugzwang.Infrastructure.Services;

/// <summary>Droits d'inscription d'après les règles du tournoi, et fonds de prix qu'ils alimentent.</summary>
public class RegistrationFeeService : IRegistrationFeeService
{
    private readonly IDbContextFactory<ZugzwangDbContext> _factory;

    public RegistrationFeeService(IDbContextFactory<ZugzwangDbContext> factory) => _factory = factory;

    /// <summary>Les règles sont évaluées dans l'ordre : la première qui correspond fixe le tarif.</summary>
    public (decimal Amount, string FeeType) CalculateFee(Tournament tournament, Player player, DateOnly registrationDate)
    {
        var rule = tournament.FeeRules.FirstOrDefault(r => Matches(r, tournament, player, registrationDate));
        return rule is null ? (0m, "Aucun tarif") : (rule.Amount, rule.Label);
    }

    private static bool Matches(RegistrationFeeRule rule, Tournament tournament, Player player, DateOnly date) => rule.RuleType switch
    {
        FeeRuleType.FideTitleConcerned => rule.MatchingTitles?.Contains(player.FideTitle) == true,
        // Âge (inclus) calculé à la date de début du tournoi.
        FeeRuleType.MaxAge => rule.MaxAge is { } max && player.BirthDate is { } birth
            && tournament.StartDate.Year - birth.Year - (tournament.StartDate < birth.AddYears(tournament.StartDate.Year - birth.Year) ? 1 : 0) <= max,
        // « Avant le » et « À partir du » inclus.
        FeeRuleType.DateRange => (rule.BeforeDate is null || date <= rule.BeforeDate) && (rule.AfterDate is null || date >= rule.AfterDate),
        _ => true,
    };

    /// <summary>Enregistre sur chaque inscription le montant dû et la règle appliquée.</summary>
    public async Task RecalculateAllFeesAsync(Guid tournamentId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var tournament = await LoadAsync(db, tournamentId, ct);
        if (tournament is null) return;
        foreach (var registration in tournament.Registrations)
        {
            var (amount, label) = CalculateFee(tournament, registration.Player, DateOnly.FromDateTime(registration.RegisteredAt));
            db.Entry(registration).Property(ZugzwangDbContext.FeeAmount).CurrentValue = amount;
            db.Entry(registration).Property(ZugzwangDbContext.FeeRuleApplied).CurrentValue = label;
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Droits attendus et encaissés des joueurs actifs ; le fonds de prix reçoit la part redistribuée
    /// des droits encaissés plus les apports extérieurs, le reste revient à l'organisation.
    /// </summary>
    public async Task<PrizePoolSummary> GetPrizePoolSummaryAsync(Guid tournamentId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var tournament = await LoadAsync(db, tournamentId, ct);
        var setup = await db.TournamentPrizeSetups.AsNoTracking().FirstOrDefaultAsync(s => s.TournamentId == tournamentId, ct)
                    ?? new TournamentPrizeSetup();
        var fees = (tournament?.Registrations ?? [])
            .Where(r => r.Status == RegistrationStatus.Active)
            .Select(r => (r.IsPaid, CalculateFee(tournament!, r.Player, DateOnly.FromDateTime(r.RegisteredAt)).Amount))
            .ToList();

        var paid = fees.Where(f => f.IsPaid).Sum(f => f.Amount);
        var redistributed = paid * setup.RedistributionPercent / 100m;
        return new PrizePoolSummary(
            TotalRegistrations: fees.Count,
            PaidCount: fees.Count(f => f.IsPaid),
            UnpaidCount: fees.Count(f => !f.IsPaid),
            TotalExpectedFees: fees.Sum(f => f.Amount),
            TotalPaidFees: paid,
            ExternalContributions: setup.ExternalContributions,
            RedistributionPercent: setup.RedistributionPercent,
            OrganizationShare: paid - redistributed,
            PrizePool: redistributed + setup.ExternalContributions,
            Currency: setup.Currency);
    }

    private static Task<Tournament?> LoadAsync(ZugzwangDbContext db, Guid tournamentId, CancellationToken ct) =>
        db.Tournaments.Include(t => t.Registrations).ThenInclude(r => r.Player).FirstOrDefaultAsync(t => t.Id == tournamentId, ct);
}
