/*
 * Edits a tournament's prize setup in a dialog. The scalar settings are copied into private fields
 * when the component initializes, edited there, and written back to the setup only on save.
 * Categories and prizes are edited directly in the setup's own lists. Saving first deletes
 * categories that were loaded but are no longer listed, then updates or adds each listed category,
 * and finally closes the dialog with a true result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;

namespace Zugzwang.SharedUI.Components;

public partial class PrizeSetupDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IPrizeService PrizeService { get; set; } = null!;
    [Parameter] public TournamentPrizeSetup Setup { get; set; } = null!;
    [Parameter] public decimal TotalPaidFees { get; set; }
    [Parameter] public int PaidCount { get; set; }
    [Parameter] public int TotalRegistrations { get; set; }

    private string _currency = "EUR";
    private bool _allowCumulation;
    private int _minPlayersPerCategory = 3;
    private bool _isFinalized;
    private decimal _externalContributions;
    private decimal _redistributionPercent = 100m;
    /// <summary>
    /// Holds the category ids present when the dialog opened. Save compares against this set to
    /// tell removed, existing and new categories apart.
    /// </summary>
    private HashSet<Guid> _storedCategoryIds = new();

    protected override void OnInitialized()
    {
        _currency = Setup.Currency;
        _allowCumulation = Setup.AllowCumulation;
        _minPlayersPerCategory = Setup.MinPlayersPerCategory;
        _isFinalized = Setup.IsFinalized;
        _externalContributions = Setup.ExternalContributions;
        _redistributionPercent = Setup.RedistributionPercent;
        _storedCategoryIds = Setup.Categories.Select(c => c.Id).ToHashSet();
    }

    private void AddCategory() =>
        Setup.Categories.Add(new PrizeCategory { TournamentPrizeSetupId = Setup.Id, Name = $"Catégorie {Setup.Categories.Count + 1}" });

    private static void AddPrize(PrizeCategory category) =>
        category.Prizes.Add(new Prize { PrizeCategoryId = category.Id, Rank = category.Prizes.Count + 1 });

    private async Task Save()
    {
        Setup.Currency = _currency;
        Setup.AllowCumulation = _allowCumulation;
        Setup.MinPlayersPerCategory = _minPlayersPerCategory;
        Setup.IsFinalized = _isFinalized;
        Setup.ExternalContributions = _externalContributions;
        Setup.RedistributionPercent = _redistributionPercent;
        // Catégories retirées, modifiées, ajoutées (dans l'ordre affiché).
        foreach (var id in _storedCategoryIds.Except(Setup.Categories.Select(c => c.Id)))
            await PrizeService.DeleteCategoryAsync(id);
        foreach (var category in Setup.Categories)
        {
            // SortOrder comes from the list position so the saved order matches the displayed one;
            // the first category gets 0.
            category.SortOrder = Setup.Categories.IndexOf(category);
            if (_storedCategoryIds.Contains(category.Id)) await PrizeService.UpdateCategoryAsync(category);
            else await PrizeService.AddCategoryAsync(category);
        }
        // This runs only after every service call has finished. An exception from the service
        // leaves the dialog open.
        MudDialog.Close(DialogResult.Ok(true));
    }

    private void Cancel() => MudDialog.Cancel();
}
