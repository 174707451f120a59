using Microsoft.AspNetCore.Components;
using MudBlazor;
using Zugzwang.Domain.Entities;

namespace Zugzwang.SharedUI.Components;

public partial class PrizeSetupDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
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

    protected override void OnInitialized()
    {
        _currency = Setup.Currency;
        _allowCumulation = Setup.AllowCumulation;
        _minPlayersPerCategory = Setup.MinPlayersPerCategory;
        _isFinalized = Setup.IsFinalized;
        _externalContributions = Setup.ExternalContributions;
        _redistributionPercent = Setup.RedistributionPercent;
    }

    private void Save()
    {
        Setup.Currency = _currency;
        Setup.AllowCumulation = _allowCumulation;
        Setup.MinPlayersPerCategory = _minPlayersPerCategory;
        Setup.IsFinalized = _isFinalized;
        Setup.ExternalContributions = _externalContributions;
        Setup.RedistributionPercent = _redistributionPercent;
        MudDialog.Close(DialogResult.Ok(true));
    }

    private void Cancel() => MudDialog.Cancel();
}
