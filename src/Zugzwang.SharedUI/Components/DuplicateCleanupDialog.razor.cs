/*
 * Audits duplicate player records and cleans them up inside a MudBlazor dialog. Scan asks the
 * duplicate service for groups and unused records and turns the answer into counts and an ID list
 * that the markup can show. MergeAll and DeleteDead each ask for confirmation, run one service
 * call while the busy flag is set, report the result in a snackbar and then rescan so the counts
 * match the database. The dialog closes with a flag telling the caller whether any record was
 * deleted.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Assistant d'audit / fusion des fiches joueurs dupliquees : fusion automatique
/// des cas surs + detection/suppression des fiches inutilisees.
/// </summary>
public partial class DuplicateCleanupDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IPlayerDuplicateService DuplicateService { get; set; } = default!;

    private bool _loading = true;
    private bool _busy;
    private bool _changed;
    private int _mergeableFicheCount;
    private int _mergeableGroupCount;
    private int _ambiguousCount;
    /// <summary>
    /// The IDs come from the latest scan, and DeleteDead sends exactly this list, so it may hold
    /// records that changed after that scan.
    /// </summary>
    private List<Guid> _deadIds = new();

    protected override async Task OnInitializedAsync()
    {
        await Scan();
    }

    private async Task Scan()
    {
        _loading = true;
        // The render happens before the await so the loading state shows while the scan runs.
        StateHasChanged();
        try
        {
            var result = await DuplicateService.ScanAsync();
            var mergeable = result.Groups.Where(g => g.IsMergeable).ToList();
            // One record per group is kept, so a group of 3 adds 2 to the count shown in the merge
            // prompt.
            _mergeableFicheCount = mergeable.Sum(g => g.Fiches.Count - 1);
            _mergeableGroupCount = mergeable.Count;
            _ambiguousCount = result.Groups.Count(g => !g.IsMergeable);
            _deadIds = result.DeadFiches.Select(d => d.Player.Id).ToList();
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    private async Task MergeAll()
    {
        var ok = await DialogService.ShowMessageBoxAsync(
            "Fusionner les doublons",
            $"Rattacher {_mergeableFicheCount} fiche(s) en doublon a la fiche existante du meme joueur ? " +
            $"Leurs inscriptions seront transferees et les fiches en double supprimees.",
            yesText: "Fusionner", cancelText: "Annuler");
        // ShowMessageBoxAsync returns a nullable bool, and a dismissed box gives null, so only an
        // explicit yes goes on.
        if (ok != true) return;

        _busy = true;
        StateHasChanged();
        try
        {
            var result = await DuplicateService.MergeAllUnambiguousAsync();
            // The flag stays true once set and is only reported on Close, so later operations that
            // delete nothing do not clear it.
            _changed = _changed || result.PlayersDeleted > 0;
            Snackbar.Add(
                $"{result.GroupsMerged} joueur(s) fusionne(s) : {result.RegistrationsMoved} inscription(s) " +
                $"transferee(s), {result.PlayersDeleted} fiche(s) supprimee(s).",
                Severity.Success);
            if (result.ConflictTournaments.Count > 0)
            {
                Snackbar.Add(
                    "Certaines fusions ont ete ignorees (joueur deja inscrit dans le tournoi) : " +
                    string.Join(", ", result.ConflictTournaments.Distinct()), Severity.Warning);
            }
            // The rescan runs inside the try, so a scan failure is reported as a merge failure.
            await Scan();
        }
        catch (Exception ex)
        {
            Snackbar.Add("Echec de la fusion : " + ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }

    private async Task DeleteDead()
    {
        var ok = await DialogService.ShowMessageBoxAsync(
            "Supprimer les fiches inutilisees",
            $"Supprimer definitivement {_deadIds.Count} fiche(s) sans code FFE/FIDE ni inscription ?",
            yesText: "Supprimer", cancelText: "Annuler");
        if (ok != true) return;

        _busy = true;
        StateHasChanged();
        try
        {
            var deleted = await DuplicateService.DeletePlayersAsync(_deadIds);
            _changed = _changed || deleted > 0;
            Snackbar.Add($"{deleted} fiche(s) supprimee(s).", Severity.Success);
            await Scan();
        }
        catch (Exception ex)
        {
            Snackbar.Add("Echec de la suppression : " + ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// The caller gets Ok in every case and reads the changed flag to decide whether to reload its
    /// data.
    /// </summary>
    private void Close() => MudDialog.Close(DialogResult.Ok(_changed));
}
