/*
 * A Blazor dialog for editing one tournament round's pairings by hand, built in a hand-written
 * BuildRenderTree instead of markup. OnInitialized copies the round's games, ordered by board,
 * into mutable EditPair rows and takes the round's bye. It also lists as unpaired every active
 * registration not already seated. Clicking one player button and then another exchanges those two
 * players wherever they sit: a table, the bye or the unpaired list. A per-table button reverses
 * colours, and rematches with earlier completed rounds are only highlighted. Save sends the tables
 * and bye to IRoundService and closes the dialog on success.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Collections.Generic;
using System.Linq;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Appariement manuel d'une ronde (mini-table). Toutes les tables sont affichees ; cliquer un joueur
/// puis un second les permute. Les doublons (revanches) sont signales, jamais bloques.
/// </summary>
public class ManualPairingDialog : ComponentBase
{
    /// <summary>
    /// A class rather than a struct, so SwapPlayers and FlipColors can change White and Black
    /// through the references held in _pairs, including inside a foreach.
    /// </summary>
    private sealed class EditPair
    {
        public Guid White;
        public Guid Black;
        public EditPair(Guid w, Guid b) { White = w; Black = b; }
    }

    /// <summary>
    /// Cascaded by the MudBlazor dialog host; Save closes it with a result and Cancel dismisses it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public Tournament Tournament { get; set; } = null!;
    [Parameter] public Round Round { get; set; } = null!;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IRoundService RoundService { get; set; } = null!;

    /// <summary>
    /// Editable tables in board order; a row's list index plus one is the board number shown, and
    /// that index is what FlipColors receives.
    /// </summary>
    private readonly List<EditPair> _pairs = new();
    /// <summary>
    /// Active registrations that were seated nowhere at initialization; swaps only replace entries
    /// in place, so the count never changes while the dialog is open.
    /// </summary>
    private readonly List<Guid> _unpaired = new();
    /// <summary>
    /// Registration given the bye, or null when the round has none.
    /// </summary>
    private Guid? _bye;
    /// <summary>
    /// First player clicked, waiting for a second click; PlayerButton draws this id filled and in
    /// the primary colour.
    /// </summary>
    private Guid? _selected;
    /// <summary>
    /// True while Save awaits the service, which disables the save button.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Registration lookup for names and ratings; it stays empty if the parameters are missing, so
    /// Name then returns "?" and Elo returns 0.
    /// </summary>
    private Dictionary<Guid, TournamentRegistration> _regById = new();

    /// <summary>
    /// Content and actions are separate fragments; the literal sequence numbers are what Blazor
    /// uses to match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, nameof(MudBlazor.MudDialog.DialogContent), (RenderFragment)BuildDialogContent);
        builder.AddAttribute(81, nameof(MudBlazor.MudDialog.DialogActions), (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        // Shows only an error message when a parameter is missing, matching OnInitialized, which
        // skips all setup in that case.
        if (Tournament is null || Round is null)
        {
            builder.OpenComponent<MudAlert>(2);
            builder.AddComponentParameter(3, nameof(MudAlert.Severity), Severity.Error);
            builder.AddAttribute(4, nameof(MudAlert.ChildContent), (RenderFragment)(b2 => b2.AddContent(5, "Ronde introuvable.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, nameof(MudText.Typo), Typo.body2);
        builder.AddComponentParameter(8, nameof(MudText.Class), "mb-1");
        builder.AddAttribute(9, nameof(MudText.ChildContent), (RenderFragment)(b2 =>
        {
            b2.AddMarkupContent(10, "\n                Cliquez un joueur puis un second pour les ");
            b2.AddMarkupContent(11, "<strong>permuter</strong>. Vous pouvez aussi inverser les couleurs d'une table.\n                Les revanches sont signalees ; rien n'est bloque, vous decidez.\n            ");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(13);
        builder.AddComponentParameter(14, nameof(MudText.Typo), Typo.button);
        builder.AddComponentParameter(15, nameof(MudText.Color), Color.Secondary);
        builder.AddComponentParameter(16, nameof(MudText.Class), "mb-3");
        builder.AddAttribute(17, nameof(MudText.ChildContent), (RenderFragment)(b2 =>
        {
            b2.AddMarkupContent(18, "\n                Ronde ");
            b2.AddContent(19, Round.RoundNumber);
            b2.AddMarkupContent(20, " — ");
            // The count shown is the number of edited rows, e.g. "5 table(s) + 1 exempt" for
            // eleven seated players.
            b2.AddContent(21, _pairs.Count);
            b2.AddContent(22, " table(s)");
            b2.AddContent(23, _bye.HasValue ? " + 1 exempt" : "");
            b2.AddMarkupContent(24, ".\n            ");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSimpleTable>(25);
        builder.AddComponentParameter(26, nameof(MudSimpleTable.Dense), true);
        builder.AddComponentParameter(27, nameof(MudSimpleTable.Bordered), true);
        builder.AddComponentParameter(28, nameof(MudSimpleTable.Striped), true);
        builder.AddComponentParameter(29, nameof(MudSimpleTable.Style), "overflow-x:auto;");
        builder.AddAttribute(30, nameof(MudSimpleTable.ChildContent), (RenderFragment)BuildTableRows);
        builder.CloseComponent();

        // The bye is rendered as a normal player button so it can be swapped with a seated or
        // unpaired player.
        if (_bye.HasValue)
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "mt-3");
            builder.AddAttribute(63, "style", "display:flex;align-items:center;gap:8px;");
            builder.OpenComponent<MudChip<string>>(64);
            builder.AddComponentParameter(65, nameof(MudChip<string>.Size), Size.Small);
            builder.AddComponentParameter(66, nameof(MudChip<string>.Color), Color.Info);
            builder.AddComponentParameter(67, nameof(MudChip<string>.Variant), Variant.Outlined);
            builder.AddAttribute(68, nameof(MudChip<string>.ChildContent), (RenderFragment)(b2 => b2.AddContent(69, "Exempt")));
            builder.CloseComponent();
            builder.AddContent(71, PlayerButton(_bye.Value));
            builder.CloseElement();
        }

        // Unpaired players can only reach a table by being swapped with someone already placed,
        // because no control adds rows.
        if (_unpaired.Count > 0)
        {
            builder.OpenComponent<MudAlert>(72);
            builder.AddComponentParameter(73, nameof(MudAlert.Severity), Severity.Error);
            builder.AddComponentParameter(74, nameof(MudAlert.Dense), true);
            builder.AddComponentParameter(75, nameof(MudAlert.Class), "mt-3");
            builder.AddAttribute(76, nameof(MudAlert.ChildContent), (RenderFragment)(b2 =>
            {
                b2.AddMarkupContent(77, "<div style=\"margin-bottom:6px;\"><strong>Non apparies</strong> — permutez-les avec un joueur d'une table :</div>\n                    ");
                b2.OpenElement(78, "div");
                b2.AddAttribute(79, "style", "display:flex;flex-wrap:wrap;gap:6px;");
                foreach (Guid id in _unpaired)
                {
                    b2.AddContent(80, PlayerButton(id));
                }
                b2.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    private void BuildTableRows(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(31, "<thead><tr><th style=\"width:48px;text-align:right;\">Éch.</th>\n                        <th>Blancs</th>\n                        <th>Noirs</th>\n                        <th style=\"width:90px;text-align:center;\">&nbsp;</th></tr></thead>\n                ");
        builder.OpenElement(32, "tbody");
        for (int i = 0; i < _pairs.Count; i++)
        {
            // Copies the loop variable so each FlipColors lambda captures its own row index rather
            // than the final value of i.
            int idx = i;
            EditPair pair = _pairs[idx];
            // Recomputed on every render and rescans every earlier completed round, so a swap
            // immediately updates the warning.
            bool rematch = HasPlayed(pair.White, pair.Black);

            builder.OpenElement(33, "tr");
            builder.AddAttribute(34, "style", rematch ? "background:var(--mud-palette-error-hover);" : "");

            builder.OpenElement(35, "td");
            builder.AddAttribute(36, "style", "text-align:right;font-weight:600;");
            // Board numbers come from position, not from the games' stored Board values.
            builder.AddContent(37, idx + 1);
            builder.CloseElement();

            builder.OpenElement(39, "td");
            builder.AddContent(40, PlayerButton(pair.White));
            builder.CloseElement();

            builder.OpenElement(42, "td");
            builder.AddContent(43, PlayerButton(pair.Black));
            builder.CloseElement();

            builder.OpenElement(45, "td");
            builder.AddAttribute(46, "style", "text-align:center;");
            if (rematch)
            {
                builder.OpenComponent<MudTooltip>(47);
                builder.AddComponentParameter(48, nameof(MudTooltip.Text), "Revanche : ces deux joueurs se sont deja affrontes");
                builder.AddAttribute(49, nameof(MudTooltip.ChildContent), (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<MudIcon>(50);
                    b2.AddComponentParameter(51, nameof(MudIcon.Icon), Icons.Material.Filled.Warning);
                    b2.AddComponentParameter(52, nameof(MudIcon.Color), Color.Error);
                    b2.AddComponentParameter(53, nameof(MudIcon.Size), Size.Small);
                    b2.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.OpenComponent<MudTooltip>(54);
            builder.AddComponentParameter(55, nameof(MudTooltip.Text), "Inverser les couleurs de cette table");
            builder.AddAttribute(56, nameof(MudTooltip.ChildContent), (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudIconButton>(57);
                b2.AddComponentParameter(58, nameof(MudIconButton.Icon), Icons.Material.Filled.SwapHoriz);
                b2.AddComponentParameter(59, nameof(MudIconButton.Size), Size.Small);
                // Reverses colours on this row only; the row index is fixed at render time.
                b2.AddComponentParameter(60, nameof(MudIconButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, () => FlipColors(idx)));
                b2.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(82);
        builder.AddComponentParameter(83, nameof(MudButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(84, nameof(MudButton.ChildContent), (RenderFragment)(b2 => b2.AddContent(85, "Annuler")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(87);
        builder.AddComponentParameter(88, nameof(MudButton.Color), Color.Primary);
        builder.AddComponentParameter(89, nameof(MudButton.Variant), Variant.Filled);
        builder.AddComponentParameter(90, nameof(MudButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        // Disabled during a save or without a round; a missing tournament is not checked here.
        builder.AddComponentParameter(91, nameof(MudButton.Disabled), _saving || Round is null);
        builder.AddAttribute(92, nameof(MudButton.ChildContent), (RenderFragment)(b2 => b2.AddMarkupContent(93, "\n            Enregistrer l'appariement\n        ")));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        if (Tournament is null || Round is null)
        {
            return;
        }

        // ToDictionary throws if two registrations share an Id.
        _regById = Tournament.Registrations.ToDictionary(r => r.Id);

        // Ordering by Board keeps the boards' relative order but discards their values; boards 2,
        // 5 and 7 appear as rows 1, 2 and 3.
        foreach (Game g in Round.Games.OrderBy(g => g.Board))
        {
            _pairs.Add(new EditPair(g.WhiteRegistrationId, g.BlackRegistrationId));
        }

        _bye = Round.ByeRegistrationId;

        // Collects every id already seated or given the bye, so they are not also listed as
        // unpaired.
        var used = new HashSet<Guid>();
        foreach (EditPair p in _pairs)
        {
            used.Add(p.White);
            used.Add(p.Black);
        }

        if (_bye.HasValue)
        {
            used.Add(_bye.Value);
        }

        // Only registrations with Active status can become unpaired; any non-active player already
        // on a table stays there.
        foreach (TournamentRegistration reg in Tournament.Registrations.Where(r => r.Status == Zugzwang.Domain.Enums.RegistrationStatus.Active))
        {
            if (!used.Contains(reg.Id))
            {
                _unpaired.Add(reg.Id);
            }
        }
    }

    /// <summary>
    /// Returns "?" both for an unknown id and for a registration without a Player.
    /// </summary>
    private string Name(Guid id) => _regById.TryGetValue(id, out TournamentRegistration? r) ? r.Player?.FullName ?? "?" : "?";

    /// <summary>
    /// Returns 0 when the id is not in the lookup.
    /// </summary>
    private int Elo(Guid id) => _regById.TryGetValue(id, out TournamentRegistration? r) ? r.GetTournamentElo() : 0;

    /// <summary>Deux joueurs se sont deja affrontes (rondes terminees anterieures a la ronde courante).</summary>
    private bool HasPlayed(Guid a, Guid b) => Tournament.Rounds
        .Where(r => r.Status == Zugzwang.Domain.Enums.RoundStatus.Completed && r.RoundNumber < Round.RoundNumber)
        .SelectMany(r => r.Games)
        .Any(g => (g.WhiteRegistrationId == a && g.BlackRegistrationId == b)
               || (g.WhiteRegistrationId == b && g.BlackRegistrationId == a));

    /// <summary>
    /// The fragment reads _selected when it renders, so the highlight follows the current
    /// selection. AddContent places it in its own region, so sequence numbers restarting at 0 do
    /// not clash with the caller's.
    /// </summary>
    private RenderFragment PlayerButton(Guid id)
    {
        return builder =>
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, nameof(MudButton.Size), Size.Small);
            builder.AddComponentParameter(2, nameof(MudButton.Variant), _selected == id ? Variant.Filled : Variant.Outlined);
            builder.AddComponentParameter(3, nameof(MudButton.Color), _selected == id ? Color.Primary : Color.Default);
            builder.AddComponentParameter(4, nameof(MudButton.Style), "text-transform:none;justify-content:flex-start;");
            builder.AddComponentParameter(5, nameof(MudButton.OnClick), Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => ClickPlayer(id)));
            builder.AddAttribute(6, nameof(MudButton.ChildContent), (RenderFragment)(b2 =>
            {
                b2.AddContent(0, Name(id));
                b2.AddContent(1, " ");
                b2.OpenElement(2, "span");
                b2.AddAttribute(3, "style", "opacity:0.6;margin-left:4px;");
                b2.AddContent(4, $"({Elo(id)})");
                b2.CloseElement();
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Three cases: with nothing selected the click selects, the same player again deselects, and a
    /// different player triggers a swap and clears the selection.
    /// </summary>
    private void ClickPlayer(Guid id)
    {
        if (!_selected.HasValue)
        {
            _selected = id;
        }
        else if (_selected == id)
        {
            _selected = null;
        }
        else
        {
            SwapPlayers(_selected.Value, id);
            _selected = null;
        }
    }

    /// <summary>
    /// Echange deux joueurs. Les deux peuvent etre a des places arbitraires (tables, exempt, non-apparies).
    /// </summary>
    private void SwapPlayers(Guid x, Guid y)
    {
        // Occurrences dans les tables
        foreach (EditPair p in _pairs)
        {
            // The else-if stops a slot just changed from x to y from being changed back. If one
            // table holds White=x and Black=y, the result is White=y and Black=x, so swapping two
            // opponents reverses that table's colours.
            if (p.White == x)
            {
                p.White = y;
            }
            else if (p.White == y)
            {
                p.White = x;
            }

            if (p.Black == x)
            {
                p.Black = y;
            }
            else if (p.Black == y)
            {
                p.Black = x;
            }
        }

        // Exempt
        if (_bye == x)
        {
            // If x had the bye and y sat at a table, y now has the bye and the loop above has
            // already put x in y's seat.
            _bye = y;
        }
        else if (_bye == y)
        {
            _bye = x;
        }

        // Non apparies
        for (int i = 0; i < _unpaired.Count; i++)
        {
            // Swapping two unpaired players only reorders this list; swapping with a seated player
            // moves that player into the list.
            if (_unpaired[i] == x)
            {
                _unpaired[i] = y;
            }
            else if (_unpaired[i] == y)
            {
                _unpaired[i] = x;
            }
        }
    }

    /// <summary>
    /// The tuple assignment writes through the shared EditPair reference, so the row in _pairs
    /// changes without being reassigned.
    /// </summary>
    private void FlipColors(int idx)
    {
        EditPair p = _pairs[idx];
        (p.White, p.Black) = (p.Black, p.White);
    }

    private async Task Save()
    {
        // Set before the await, so the save button renders disabled while the service call is
        // pending.
        _saving = true;
        try
        {
            // Sent in table order with the current colours; the bye is passed separately and
            // unpaired players are not sent.
            var pairs = _pairs.Select(p => new ManualPair(p.White, p.Black)).ToList();
            RoundServiceResult result = await RoundService.SaveManualPairingAsync(Round.Id, pairs, _bye);
            // Any error counts as failure even if Success is true; the dialog stays open so the
            // user can correct the pairing.
            if (!result.Success || result.Errors.Count > 0)
            {
                foreach (string err in result.Errors)
                {
                    Snackbar.Add(err, Severity.Error);
                }

                return;
            }

            // Warnings are shown but do not stop the dialog from closing.
            foreach (string warn in result.Warnings)
            {
                Snackbar.Add(warn, Severity.Warning);
            }

            Snackbar.Add("Appariement enregistre.", Severity.Success);
            // The dialog result carries the unpaired player names reported by the service.
            MudDialog.Close(DialogResult.Ok(result.UnpairedPlayerNames));
        }
        finally
        {
            // Runs after an early return or an exception, so the save button is re-enabled on
            // failure.
            _saving = false;
        }
    }

    /// <summary>
    /// Closes without a result; all edits stay in this component and are discarded.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
