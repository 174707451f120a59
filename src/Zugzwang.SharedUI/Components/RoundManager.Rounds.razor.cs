/*
 * Runs a tournament's round-management panel. It generates and deletes pairings, enters game
 * results by click or keyboard, and edits the results of completed rounds. It also opens player,
 * bye and manual-pairing dialogs and reconciles results proposed online. _selectedRoundNumber
 * chooses the round that every handler looks up, while _resultFilter and the search query narrow
 * the list used for keyboard navigation. Each result change is persisted through RoundService
 * before the in-memory Game is updated, and structural changes end by invoking OnRoundChanged so
 * the parent can reload the tournament.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.DTOs;

namespace Zugzwang.SharedUI.Components;

public partial class RoundManager : ComponentBase
{
    /// <summary>
    /// Set true around pairing generation and deletion and reset in finally blocks, so it falls
    /// back to false even when the service call throws.
    /// </summary>
    private bool _processing;
    /// <summary>
    /// Handlers find their round with FirstOrDefault on this number, so a value with no matching
    /// round (such as 0 after deleting round 1) makes them return early.
    /// </summary>
    private int _selectedRoundNumber;
    /// <summary>
    /// True from EnterEditMode until CancelEditMode or ValidateCompletedRoundEdits runs.
    /// </summary>
    private bool _editingCompletedRound;
    /// <summary>
    /// Round the unpaired-player names belong to; reset to 0 before each generation so a stale list
    /// is not tied to the new round.
    /// </summary>
    private int _incompleteRoundNumber;
    private ResultEntryFilter _resultFilter = ResultEntryFilter.All;
    /// <summary>
    /// Game that receives digit shortcuts; null means digit keys do nothing until Tab selects a
    /// card.
    /// </summary>
    private Guid? _focusedGameId;
    /// <summary>
    /// Reset to false on every keydown and set true only when Tab moved the focus or a digit
    /// recorded a result.
    /// </summary>
    private bool _preventDefaultOnKey;
    /// <summary>
    /// True while RefreshOnlineProposals is waiting on the pull service.
    /// </summary>
    private bool _loadingProposals;
    [Parameter] public Tournament Tournament { get; set; } = null!;
    [Parameter] public bool CanManage { get; set; }
    [Parameter] public EventCallback OnRoundChanged { get; set; }

    /// <summary>
    /// Pending keeps NotPlayed games, Entered keeps every other result, and All passes the sequence
    /// through unchanged, so board order is preserved.
    /// </summary>
    private IEnumerable<Game> ApplyResultFilter(IEnumerable<Game> games) =>
        _resultFilter switch
        {
            ResultEntryFilter.Pending => games.Where(g => g.Result == GameResult.NotPlayed),
            ResultEntryFilter.Entered => games.Where(g => g.Result != GameResult.NotPlayed),
            _ => games
        };
    /// <summary>
    /// Changing the filter can hide the focused card, and a hidden focus would let digits write to
    /// a game the user cannot see.
    /// </summary>
    private void OnResultFilterChanged(ResultEntryFilter f)
    {
        _resultFilter = f;
        // Si la partie focalisée sort du filtre actif, on libère le focus.
        if (_focusedGameId.HasValue)
        {
            // Checks the round's games with only the result filter, not the search filter; a
            // missing round yields an empty list and always clears the focus.
            var vis = ApplyResultFilter(Tournament?.Rounds?
                .FirstOrDefault(r => r.RoundNumber == _selectedRoundNumber)?.Games
                       ?? new List<Game>()).ToList();
            if (!vis.Any(g => g.Id == _focusedGameId.Value))
                _focusedGameId = null;
        }
    }

    /// <summary>
    /// Scrolls the card with id pairing-card-N to the centre; any interop failure is swallowed so
    /// scrolling can never interrupt result entry.
    /// </summary>
    private async Task ScrollCardIntoView(int boardNumber)
    {
        try
        {
            // Doubled braces are escapes in the interpolated string and produce single braces in
            // the emitted script.
            await JS.InvokeVoidAsync("eval",
                $"(function(){{var el=document.getElementById('pairing-card-{boardNumber}');" +
                $"if(el){{el.scrollIntoView({{block:'center',behavior:'smooth'}});}}}})();");
        }
        catch { }
    }

    /// <summary>
    /// Works on the same list the user sees: search filter, then result filter, ordered by board.
    /// </summary>
    private async Task HandleResultKeyDown(KeyboardEventArgs e)
    {
        if (Tournament is null) return;

        var currentRound = Tournament.Rounds.FirstOrDefault(r => r.RoundNumber == _selectedRoundNumber);
        if (currentRound is null) return;

        var games = ApplyResultFilter(FilterGames(currentRound.Games)).ToList();
        if (games.Count == 0) return;

        var focused = _focusedGameId.HasValue
            ? games.FirstOrDefault(g => g.Id == _focusedGameId.Value)
            : null;

        _preventDefaultOnKey = false;

        // Tab / Shift+Tab : navigation entre les parties via _focusedGameId.
        if (e.Key == "Tab")
        {
            // With 4 games and focus at index 3, Tab gives (3+1)%4 = 0 and wraps to the first
            // card; with no focus, index -1 becomes 0. Shift+Tab from index 0 or from no focus
            // goes to the last card.
            int currentIdx = focused is not null ? games.IndexOf(focused) : -1;
            int newIdx = e.ShiftKey
                ? (currentIdx <= 0 ? games.Count - 1 : currentIdx - 1)
                : (currentIdx + 1) % games.Count;
            _focusedGameId = games[newIdx].Id;
            _preventDefaultOnKey = true;
            await ScrollCardIntoView(games[newIdx].Board);
            return;
        }

        if (e.Key == "Escape")
        {
            _focusedGameId = null;
            return;
        }

        // Digit keys below need a focused game that is still in the visible list; a focus hidden
        // by the search filter resolves to null here.
        if (focused is null) return;

        // Keys 1 to 5 map to white win, black win, draw, white wins by forfeit and black wins by
        // forfeit; any other key leaves the result untouched.
        GameResult? newResult = e.Key switch
        {
            "1" => GameResult.WhiteWin,
            "2" => GameResult.BlackWin,
            "3" => GameResult.Draw,
            "4" => GameResult.WhiteWinsByForfeit,
            "5" => GameResult.BlackWinsByForfeit,
            _ => null
        };

        if (newResult.HasValue)
        {
            _preventDefaultOnKey = true;
            await OnResultChanged(focused, newResult.Value);
            // In Pending mode the game just entered leaves the list, so focus advances to keep a
            // keyboard-only entry flow.
            if (_resultFilter == ResultEntryFilter.Pending)
            {
                // Recomputed after OnResultChanged updated game.Result. If pending boards were 2,
                // 5 and 7 and board 5 was entered, the list is 2 and 7 and focus goes to 7.
                // Entering 7 then leaves only 2, nothing is greater, and focus wraps to 2.
                var pending = ApplyResultFilter(FilterGames(currentRound.Games)).ToList();
                if (pending.Count > 0)
                {
                    // Recherche du prochain pending : d'abord après l'échiquier courant,
                    // sinon retour au début.
                    var next = pending.FirstOrDefault(g => g.Board > focused.Board) ?? pending[0];
                    _focusedGameId = next.Id;
                    await ScrollCardIntoView(next.Board);
                }
                else _focusedGameId = null;
            }
        }
    }

    /// <summary>
    /// An empty query returns all games by board. A numeric query matches the board exactly, so
    /// "12" shows only board 12 and not players whose names contain 12. Any other text is a
    /// case-insensitive substring match on either player's full name.
    /// </summary>
    private IOrderedEnumerable<Game> FilterGames(ICollection<Game> games)
    {
        var query = _gameSearchQuery?.Trim() ?? "";
        if (string.IsNullOrEmpty(query))
            return games.OrderBy(g => g.Board);

        if (int.TryParse(query, out var boardNumber))
            return games.Where(g => g.Board == boardNumber).OrderBy(g => g.Board);

        return games
            .Where(g => g.WhiteRegistration.Player.FullName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                        g.BlackRegistration.Player.FullName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(g => g.Board);
    }

    // ══════════════════════════════════════════════════════════════════════
    // GESTION DES RONDES
    // ══════════════════════════════════════════════════════════════════════

    private async Task OnSelectedRoundChanged(int newRoundNumber)
    {
        // Annuler le mode édition si on change de ronde
        if (_editingCompletedRound)
            await CancelEditMode();

        // Assigned after cancelling, because CancelEditMode finds the round to restore through the
        // old _selectedRoundNumber.
        _selectedRoundNumber = newRoundNumber;
    }

    /// <summary>
    /// Only a Completed round can be edited; its results are snapshotted by game Id so cancel can
    /// restore them and validation can detect changes.
    /// </summary>
    private void EnterEditMode()
    {
        if (Tournament is null) return;
        var round = Tournament.Rounds.FirstOrDefault(r => r.RoundNumber == _selectedRoundNumber);
        if (round is null || round.Status != RoundStatus.Completed) return;

        // Sauvegarder les résultats originaux
        _originalResults = round.Games.ToDictionary(g => g.Id, g => g.Result);
        _editingCompletedRound = true;
    }

    /// <summary>
    /// Each edit was already saved one at a time, so cancelling writes the snapshot value back
    /// through RoundService for every game that differs, then mirrors it in memory.
    /// </summary>
    private async Task CancelEditMode()
    {
        if (Tournament is null) return;
        var round = Tournament.Rounds.FirstOrDefault(r => r.RoundNumber == _selectedRoundNumber);
        if (round is not null)
        {
            // Restaurer les résultats originaux (déjà enregistrés un à un pendant l'édition)
            foreach (var game in round.Games)
            {
                if (_originalResults.TryGetValue(game.Id, out var original) && game.Result != original)
                {
                    await RoundService.RecordResultAsync(game.Id, original);
                    game.Result = original;
                }
            }
        }
        // Edit state is cleared even when the round is no longer found.
        _editingCompletedRound = false;
        _originalResults.Clear();
    }

    /// <summary>
    /// Nothing is saved here, since every edit was persisted when entered; the snapshot only
    /// decides whether the parent reloads and prizes are recalculated.
    /// </summary>
    private async Task ValidateCompletedRoundEdits()
    {
        if (Tournament is null) return;
        var round = Tournament.Rounds.FirstOrDefault(r => r.RoundNumber == _selectedRoundNumber);
        if (round is null) return;

        // A result changed and then changed back matches its snapshot and counts as no change.
        var hasChanges = round.Games.Any(g =>
            _originalResults.TryGetValue(g.Id, out var original) && original != g.Result);

        // Edit mode ends before the awaited reload and recalculation.
        _editingCompletedRound = false;
        _originalResults.Clear();

        if (hasChanges)
        {
            await OnRoundChanged.InvokeAsync();
            await RecalculatePrizes();
            Snackbar.Add("Resultats modifies. Classement et prix recalcules.", Severity.Success);
        }
        else
        {
            Snackbar.Add("Aucune modification.", Severity.Info);
        }
    }

    private async Task ShowPlayerResults(Guid registrationId)
    {
        if (Tournament is null) return;
        var completedRounds = Tournament.Rounds
            .Where(r => r.Status == RoundStatus.Completed)
            .OrderBy(r => r.RoundNumber).ToList();
        // Standings are built only once at least one round is completed; otherwise the dialog gets
        // an empty rank dictionary.
        var rankLookup = completedRounds.Count > 0
            ? StandingsHelper.BuildPlayerStandings(Tournament).ToDictionary(s => s.RegistrationId, s => s.Rank)
            : new Dictionary<Guid, int>();
        var parameters = new DialogParameters
        {
            { "Tournament", Tournament },
            { "RegistrationId", registrationId },
            { "CompletedRounds", completedRounds },
            { "RankLookup", rankLookup }
        };
        var options = new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseButton = true };
        await DialogService.ShowAsync<PlayerResultsDialog>("Resultats du joueur", parameters, options);
    }

    private async Task OpenByeDialog()
    {
        if (Tournament is null) return;
        var players = Tournament.Registrations
            .Where(r => r.Status == RegistrationStatus.Active)
            .OrderBy(r => r.PairingNumber).ToList();
        // The next round is the completed count plus one, so with 3 completed rounds the bye
        // dialog targets round 4.
        var nextRoundNumber = Tournament.Rounds.Count(r => r.Status == RoundStatus.Completed) + 1;
        // OnByeChanged forwards bye edits to the parent through OnRoundChanged so the tournament
        // reloads.
        var parameters = new DialogParameters
        {
            { "Players", players },
            { "RoundNumber", nextRoundNumber },
            { "OnByeChanged", EventCallback.Factory.Create(this, async () => await OnRoundChanged.InvokeAsync()) }
        };
        var options = new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true };
        await DialogService.ShowAsync<ByeManagementDialog>("Gestion des BYE", parameters, options);
    }

    private async Task OpenManualPairing(Round round)
    {
        if (Tournament is null) return;
        var parameters = new DialogParameters<ManualPairingDialog>
        {
            { x => x.Tournament, Tournament },
            { x => x.Round, round }
        };
        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true,
            CloseButton = true,
            CloseOnEscapeKey = true
        };
        var dialog = await DialogService.ShowAsync<ManualPairingDialog>(
            $"Modifier l'appariement — Ronde {round.RoundNumber}", parameters, options);
        // Waits for the dialog to close; a confirmed result's Data is read as the list of players
        // left unpaired, and any other type becomes an empty list.
        var result = await dialog.Result;
        if (result is not null && !result.Canceled)
        {
            _incompleteRoundPlayers = result.Data as List<string> ?? new();
            _incompleteRoundNumber = round.RoundNumber;
            await OnRoundChanged.InvokeAsync();
        }
    }

    private async Task DeleteCurrentRound(Round round)
    {
        // The message box returns a nullable bool; only an explicit true proceeds, while No or
        // dismissal returns.
        var confirm = await DialogService.ShowMessageBoxAsync("Supprimer l'appariement",
            $"Supprimer l'appariement de la ronde {round.RoundNumber} ? Cette action est irreversible.",
            "Supprimer", null, "Annuler");
        if (confirm != true) return;

        _processing = true;
        // Renders the processing state before the awaited delete.
        StateHasChanged();

        try
        {
            var result = await RoundService.DeleteCurrentRoundAsync(round.Id);
            if (result.Success)
            {
                Snackbar.Add($"Appariement de la ronde {round.RoundNumber} supprime.", Severity.Success);
                // Selects the previous round, so deleting round 5 shows round 4.
                _selectedRoundNumber = round.RoundNumber - 1;
                await OnRoundChanged.InvokeAsync();
            }
            else
            {
                foreach (var error in result.Errors)
                    Snackbar.Add(error, Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Erreur : {ex.Message}", Severity.Error);
        }
        finally
        {
            _processing = false;
        }
    }

    private async Task GeneratePairings()
    {
        if (Tournament is null) return;
        // The check-in prompt appears only while no round is completed and check-in is enabled.
        if (Tournament.Rounds.All(r => r.Status != RoundStatus.Completed) && Tournament.EnableCheckIn)
        {
            var notCheckedIn = Tournament.Registrations
                .Where(r => r.Status == RegistrationStatus.Active && !r.IsCheckedIn).ToList();
            if (notCheckedIn.Count > 0)
            {
                // Registrations without a loaded player are listed by pairing number instead.
                var names = string.Join(", ", notCheckedIn.Select(r => r.Player?.FullName ?? $"#{r.PairingNumber}"));
                var msg = notCheckedIn.Count == 1
                    ? $"{names} n'a pas ete pointe(e)."
                    : $"{notCheckedIn.Count} joueur(s) non pointe(s) : {names}";

                var confirm = await DialogService.ShowMessageBoxAsync(
                    "Joueurs non pointes",
                    $"{msg}\n\nVoulez-vous les retirer du tournoi avant de lancer l'appariement ?",
                    yesText: "Retirer et continuer",
                    noText: "Continuer sans retirer",
                    cancelText: "Annuler");

                // Null means Cancel and aborts; false continues without withdrawing anyone.
                if (confirm == null) return;

                if (confirm == true)
                {
                    foreach (var r in notCheckedIn)
                    {
                        r.Status = RegistrationStatus.Withdrawn;
                        // Withdrawal round 0 records that these players left before any round was
                        // played.
                        r.WithdrawalRound = 0;
                    }
                    await TournamentRepo.UpdateAsync(Tournament);
                    await OnRoundChanged.InvokeAsync();
                    Snackbar.Add($"{notCheckedIn.Count} joueur(s) retire(s).", Severity.Info);
                }
            }
        }

        _processing = true;
        // Clears any unpaired-players notice from an earlier generation before the new attempt.
        _incompleteRoundPlayers = new();
        _incompleteRoundNumber = 0;
        StateHasChanged();

        try
        {
            var serviceResult = await RoundService.GeneratePairingsAsync(Tournament.Id);

            if (serviceResult.Success)
            {
                // A successful result with no Round means no round was created; the first warning,
                // or a default text, becomes the success message.
                if (serviceResult.Round is not null)
                {
                    Snackbar.Add($"Ronde {serviceResult.Round.RoundNumber} appariee — {serviceResult.Round.Games.Count} parties.", Severity.Success);
                    _selectedRoundNumber = serviceResult.Round.RoundNumber;
                    if (serviceResult.UnpairedPlayerNames.Count > 0)
                    {
                        _incompleteRoundPlayers = serviceResult.UnpairedPlayerNames;
                        _incompleteRoundNumber = serviceResult.Round.RoundNumber;
                    }
                }
                else
                {
                    Snackbar.Add(serviceResult.Warnings.FirstOrDefault() ?? "Tournoi termine.", Severity.Success);
                }
                // That first warning is skipped when it was already shown as the success message.
                foreach (var w in serviceResult.Warnings.Skip(serviceResult.Round is null ? 1 : 0))
                    Snackbar.Add(w, Severity.Warning);
                await OnRoundChanged.InvokeAsync();
            }
            else
            {
                foreach (var error in serviceResult.Errors)
                    Snackbar.Add(error, Severity.Error);
            }
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred for the snackbar, and the full exception
            // goes to standard error.
            var detail = ex.InnerException?.Message ?? ex.Message;
            Snackbar.Add($"Erreur : {detail}", Severity.Error);
            Console.Error.WriteLine($"GeneratePairings error: {ex}");
        }
        finally
        {
            _processing = false;
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    // RÉSULTATS
    // ══════════════════════════════════════════════════════════════════════

    private async Task OnResultChanged(Game game, GameResult newResult)
    {
        try
        {
            // Persistence comes first; game.Result changes only after the service reports success,
            // so a rejected or failed call leaves the card unchanged.
            var result = await RoundService.RecordResultAsync(game.Id, newResult);
            if (!result.Success)
            {
                foreach (var error in result.Errors)
                    Snackbar.Add(error, Severity.Error);
                return;
            }

            game.Result = newResult;

            Snackbar.Add(
                $"Echiquier {game.Board} : {FormatResult(newResult)}",
                Severity.Info);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Erreur : {ex.Message}", Severity.Error);
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    // PROPOSITIONS EN LIGNE
    // ══════════════════════════════════════════════════════════════════════

    private ResultSubmissionDto? ProposalFor(Guid gameId)
        => _onlineProposals.TryGetValue(gameId, out var p) ? p : null;

    /// <summary>
    /// Rebuilds the proposal map from scratch on each refresh, with at most one proposal per game.
    /// </summary>
    private async Task RefreshOnlineProposals()
    {
        if (Tournament is null) return;
        _loadingProposals = true;
        StateHasChanged();
        try
        {
            var pending = await SubmissionPull.GetPendingAsync(Tournament.Id);
            // Cleared only after the fetch succeeds, so a failed refresh keeps the previous
            // proposals.
            _onlineProposals.Clear();
            // Tri par SubmittedAt : par clé, la plus récente écrase les précédentes.
            foreach (var p in pending.OrderBy(p => p.SubmittedAt))
                _onlineProposals[p.GameId] = p;

            Snackbar.Add(_onlineProposals.Count > 0
                ? $"{_onlineProposals.Count} resultat(s) propose(s) en ligne."
                : "Aucun nouveau resultat en ligne.",
                _onlineProposals.Count > 0 ? Severity.Info : Severity.Normal);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Erreur : {ex.Message}", Severity.Error);
        }
        finally
        {
            _loadingProposals = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Marks the proposal consumed on the service first; the local entry is removed only if that
    /// call succeeds, so a failure leaves it visible.
    /// </summary>
    private async Task IgnoreProposal(ResultSubmissionDto proposal)
    {
        try
        {
            await SubmissionPull.MarkConsumedAsync(proposal.Id);
            _onlineProposals.Remove(proposal.GameId);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Erreur : {ex.Message}", Severity.Error);
        }
    }
}
