/*
 * Counts players that have a FIDE id but no birth date, then runs a cancellable birth-date
 * backfill through the Elo refresh service and copies its progress reports into the fields the
 * dialog shows. Start creates the token source that Cancel, Close and Dispose cancel, and Close
 * returns the filled count as the dialog result.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.SharedUI.Components;

public partial class BirthDateBackfillDialog : IDisposable
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IPlayerRepository PlayerRepo { get; set; } = null!;
    [Inject] private IPlayerEloRefreshService EloRefresh { get; set; } = null!;

    private bool _loadingCount = true;
    private int _candidateCount;
    private bool _running;
    private bool _done;
    private int _processed;
    private int _filled;
    private int _notFound;
    private double _progressPercent;
    private CancellationTokenSource? _cts;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var all = await PlayerRepo.GetAllAsync();
            // This is only a count for display: a player is a candidate when the birth date is
            // missing and the FIDE id is not blank.
            _candidateCount = all.Count(p => !p.BirthDate.HasValue && !string.IsNullOrWhiteSpace(p.FideId));
        }
        finally
        {
            // The flag is cleared even if the repository call throws, so the view never stays
            // stuck loading.
            _loadingCount = false;
        }
    }

    private async Task Start()
    {
        _running = true;
        _done = false;
        _processed = 0;
        _filled = 0;
        _notFound = 0;
        _progressPercent = 0;
        _cts = new CancellationTokenSource();

        var progress = new Progress<BirthDateBackfillProgress>(p =>
        {
            _processed = p.Processed;
            _filled = p.Filled;
            // For example, 30 processed of 120 gives 25 percent, and a zero total gives 0 instead
            // of dividing by zero.
            _progressPercent = p.Total > 0 ? (double)p.Processed / p.Total * 100.0 : 0;
            StateHasChanged();
        });

        try
        {
            var result = await EloRefresh.BackfillMissingBirthDatesAsync(progress, _cts.Token);
            _processed = result.TotalProcessed;
            _filled = result.Filled;
            _notFound = result.NotFoundOnFide;
            _done = true;
            Snackbar.Add($"{_filled} annee(s) de naissance completee(s).", Severity.Success);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run still sets the done flag so the partial counts stay visible, while
            // other errors leave it false.
            Snackbar.Add($"Traitement interrompu apres {_processed} joueur(s).", Severity.Info);
            _done = true;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Erreur : {ex.Message}", Severity.Error);
        }
        finally
        {
            _running = false;
        }
    }

    private void Cancel() => _cts?.Cancel();

    private void Close()
    {
        _cts?.Cancel();
        // Any running backfill is cancelled before the filled count is handed back to the caller.
        MudDialog.Close(DialogResult.Ok(_filled));
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
