using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Application.DTOs;

namespace Zugzwang.Application.Interfaces;

public interface IPrizeService
{
    // ========== Setup CRUD ==========

    Task<TournamentPrizeSetup?> GetSetupAsync(Guid tournamentId, CancellationToken ct = default);

    /// <summary>
    /// Loads the setup with all its categories, creating an empty one if none exists.
    /// </summary>
    Task<TournamentPrizeSetup> GetOrCreateSetupAsync(Guid tournamentId, CancellationToken ct = default);

    /// <summary>
    /// Persists pool/system changes on an existing setup (categories are saved through the category methods).
    /// </summary>
    Task SaveSetupAsync(TournamentPrizeSetup setup, CancellationToken ct = default);

    // ========== Category CRUD ==========

    Task<PrizeCategory> AddCategoryAsync(PrizeCategory category, CancellationToken ct = default);
    Task UpdateCategoryAsync(PrizeCategory category, CancellationToken ct = default);
    Task DeleteCategoryAsync(Guid categoryId, CancellationToken ct = default);

    // ========== Award calculation ==========

    /// <summary>
    /// Recalculates all automatic awards from the current standings.
    /// Manual awards are left untouched; spot prizes are derived from the final ranking.
    /// </summary>
    Task<List<PrizeAward>> CalculateAwardsAsync(
        Guid tournamentId,
        IReadOnlyList<PlayerStanding> standings,
        DateOnly tournamentStartDate,
        AgeCategorySystem ageCategorySystem,
        IReadOnlyList<CustomAgeCategory>? customAgeCategories = null,
        AgeCalculationMode ageCalculationMode = AgeCalculationMode.ExactDate,
        CancellationToken ct = default);

    Task ClearAutoAwardsAsync(Guid tournamentId, CancellationToken ct = default);

    Task<PrizeAward> SetManualAwardAsync(Guid prizeId, Guid registrationId, CancellationToken ct = default);
    Task RemoveManualAwardAsync(Guid prizeAwardId, CancellationToken ct = default);
}
