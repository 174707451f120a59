/*
 * Sums up entry fees, payment counts, outside contributions, the prize pool and the organization's
 * share, all in one currency.
 */
namespace Zugzwang.Application.DTOs;

public record PrizePoolSummary(
    int TotalRegistrations,
    int PaidCount,
    int UnpaidCount,
    decimal TotalExpectedFees,
    decimal TotalPaidFees,
    decimal ExternalContributions,
    decimal RedistributionPercent,
    decimal OrganizationShare,
    decimal PrizePool,
    string Currency);
