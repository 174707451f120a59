/*
 * Blazor dialog, built by hand with a RenderTreeBuilder and MudBlazor components, that lets the
 * user pick players to register. Candidates come from the local player list handed in by the
 * parent and from online FFE/FIDE search results. Each keystroke filters the local list at once
 * and, after a 500 ms pause, runs a cancellable online search. RebuildCandidates merges both
 * sources into one table of cached candidate objects, so selections survive rebuilds. Club import
 * and manual entry open child dialogs, store any new players through the repository and tick them.
 * Submit turns the selection into player ids, creating players for online rows, and closes the
 * dialog with that list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Implements IDisposable so that a pending online search can be cancelled when the dialog is torn
/// down.
/// </summary>
public class AddPlayerDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Runs the online search in OnSearchInput; its results are kept as UnifiedPlayerDto objects
    /// and merged in RebuildCandidates.
    /// </summary>
    [Inject] private IPlayerSearchService SearchService { get; set; } = null!;
    /// <summary>
    /// Used for duplicate lookups, for adding imported players and, in manual entry, for listing
    /// all stored players before and after the child dialog to find the new ones.
    /// </summary>
    [Inject] private IPlayerRepository PlayerRepo { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Passed with the snackbar to FfeApiFallbackNotice.Show each time the latest online search
    /// finishes.
    /// </summary>
    [Inject] private Zugzwang.Application.Services.FfeApiFallbackNotifier FallbackNotifier { get; set; } = null!;

    /// <summary>
    /// Cascaded by the hosting MudBlazor dialog; Submit closes it with the id list and Cancel
    /// cancels it.
    /// </summary>
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Read once in OnInitialized; later changes to this parameter are not picked up.
    /// </summary>
    [Parameter] public List<Player> AvailablePlayers { get; set; } = new();
    /// <summary>
    /// Only affects display: the title chip, and the red colour of the submit button when the
    /// selection is larger. The submit button stays enabled either way.
    /// </summary>
    [Parameter] public int? MaxSelectable { get; set; }

    /// <summary>Nom du tournoi — si fourni, l'import de club inscrit directement "en un clic"</summary>
    [Parameter] public string? TournamentName { get; set; }

    /// <summary>Nombre de joueurs deja inscrits, transmis a la recherche de club. -1 = inconnu.</summary>
    [Parameter] public int CurrentRegistrationCount { get; set; } = -1;

    /// <summary>
    /// Raw text of the search box; local filtering uses it untrimmed, while the online query uses
    /// it trimmed.
    /// </summary>
    private string _search = string.Empty;
    /// <summary>
    /// Private copy of AvailablePlayers; players created in this dialog are inserted at index 0
    /// here, so the parent's list is not modified.
    /// </summary>
    private List<Player> _localPlayers = new();
    private List<UnifiedPlayerDto> _onlineResults = new();
    /// <summary>
    /// Rows currently shown in the table, replaced by a new list on each RebuildCandidates.
    /// </summary>
    private List<RegistrationCandidate> _candidates = new();
    /// <summary>
    /// Selection shared with MudTable. RegistrationCandidate does not override equality, so
    /// membership is by reference, which is why candidates are cached.
    /// </summary>
    private HashSet<RegistrationCandidate> _selected = new();

    // Ids des joueurs crees pendant ce dialogue (imports FFE ou saisies manuelles) :
    // toujours visibles dans la liste et coches automatiquement.
    private readonly HashSet<Guid> _newPlayerIds = new();
    /// <summary>
    /// Ids of already stored players picked up by a club import; like new players, they stay listed
    /// when the search box is empty, but they are not counted or flagged as new.
    /// </summary>
    private readonly HashSet<Guid> _clubImportedIds = new();

    /// <summary>
    /// Candidate objects keyed by their Key, so each rebuild returns the same instance for the same
    /// player and selected rows stay selected. Entries are never removed.
    /// </summary>
    private Dictionary<string, RegistrationCandidate> _candidateCache = new();
    /// <summary>
    /// Token source of the latest online search; it is replaced per search and compared by
    /// reference in its finally block to tell whether a newer search has started.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// True only while the latest online search is waiting on the service; it drives the spinner
    /// and the no-records message.
    /// </summary>
    private bool _onlineLoading;
    /// <summary>
    /// Set during club import and submit; it disables the cancel, tool and submit buttons.
    /// </summary>
    private bool _busy;

    protected override void OnInitialized()
    {
        // ToList copies the parameter so the inserts below do not touch the parent's list.
        // RebuildCandidates then fills the table, which with an empty search shows no local player
        // yet, since none is new or imported.
        _localPlayers = AvailablePlayers.ToList();
        RebuildCandidates();
    }

    public void Dispose()
    {
        // Stops a pending debounce or online search, so its continuation ends through the
        // cancellation branch.
        _searchCts?.Cancel();
        _searchCts?.Dispose();
    }

    // ─────────────────────────────────────────────
    //  AFFICHAGE
    // ─────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must stay constant per source position so Blazor's diff can match
        // frames between renders. The helpers below wrap their output in OpenRegion, so each can
        // number from 0 without clashing with the caller.
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Style", "overflow:hidden;");
        builder.AddComponentParameter(2, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddComponentParameter(3, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(4, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display:flex;align-items:center;gap:10px;");
        b.OpenComponent<MudIcon>(2);
        b.AddComponentParameter(3, "Icon", Icons.Material.Filled.PersonAdd);
        b.AddComponentParameter(4, "Color", Color.Primary);
        b.CloseComponent();
        b.OpenComponent<MudText>(5);
        b.AddComponentParameter(6, "Typo", Typo.h6);
        b.AddComponentParameter(7, "ChildContent", Text("Inscrire des joueurs"));
        b.CloseComponent();
        // Counts the local copy, so the figure grows as players are created or imported in this
        // dialog.
        RenderChip(b, 8, Color.Default, Variant.Outlined, $"{_localPlayers.Count} dans la base");
        if (MaxSelectable.HasValue)
            RenderChip(b, 9, Color.Warning, Variant.Filled, $"Max {MaxSelectable} place(s)");
        b.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display:flex;gap:10px;align-items:center;");
        b.AddAttribute(2, "class", "mb-3");
        b.OpenComponent<MudTextField<string>>(3);
        b.AddComponentParameter(4, "Value", _search);
        // Fires on every keystroke because Immediate is true; OnSearchInput does the debouncing
        // itself.
        b.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchInput));
        b.AddComponentParameter(6, "Immediate", true);
        b.AddComponentParameter(7, "Placeholder", "Rechercher : nom, prenom, club, ID FIDE...");
        b.AddComponentParameter(8, "HelperText", "Recherche FFE/FIDE declenchee a partir de 4 caracteres");
        b.AddComponentParameter(9, "HelperTextOnFocus", false);
        b.AddComponentParameter(10, "Adornment", Adornment.Start);
        b.AddComponentParameter(11, "AdornmentIcon", Icons.Material.Filled.Search);
        b.AddComponentParameter(12, "Variant", Variant.Outlined);
        b.AddComponentParameter(13, "Margin", Margin.Dense);
        b.AddComponentParameter(14, "Style", "flex:1;");
        b.CloseComponent();
        // The spinner shows only while the online service call is outstanding, not during the 500
        // ms wait.
        if (_onlineLoading)
        {
            b.OpenElement(15, "div");
            b.AddAttribute(16, "style", "display:flex;align-items:center;gap:6px;color:var(--mud-palette-text-secondary);");
            b.OpenComponent<MudProgressCircular>(17);
            b.AddComponentParameter(18, "Size", Size.Small);
            b.AddComponentParameter(19, "Indeterminate", true);
            b.CloseComponent();
            b.OpenComponent<MudText>(20);
            b.AddComponentParameter(21, "Typo", Typo.caption);
            b.AddComponentParameter(22, "ChildContent", Text("recherche en ligne..."));
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();

        // Sorting through the header labels works in memory on this list; the order set by
        // RebuildCandidates is the default.
        b.OpenComponent<MudTable<RegistrationCandidate>>(23);
        b.AddComponentParameter(24, "Items", _candidates);
        b.AddComponentParameter(25, "MultiSelection", true);
        b.AddComponentParameter(26, "Hover", true);
        b.AddComponentParameter(27, "Dense", true);
        b.AddComponentParameter(28, "Striped", true);
        b.AddComponentParameter(29, "FixedHeader", true);
        b.AddComponentParameter(30, "Height", "450px");
        b.AddComponentParameter(31, "SelectedItems", _selected);
        b.AddComponentParameter(32, "SelectedItemsChanged",
            EventCallback.Factory.Create<HashSet<RegistrationCandidate>>(this, items => { _selected = items; }));
        b.AddComponentParameter(33, "HeaderContent", (RenderFragment)RenderHeader);
        b.AddComponentParameter(34, "RowTemplate", (RenderFragment<RegistrationCandidate>)RenderRow);
        b.AddComponentParameter(35, "NoRecordsContent", (RenderFragment)RenderNoRecords);
        b.CloseComponent();
    }

    /// <summary>
    /// Nom, Elo and Club pass a sortBy key and so get a sort label; Club maps null to an empty
    /// string, so missing clubs compare as empty text.
    /// </summary>
    private static void RenderHeader(RenderTreeBuilder b)
    {
        RenderHeaderCell(b, 0, "Nom", sortBy: c => c.FullName);
        RenderHeaderCell(b, 1, "Fede", "width:50px;text-align:center");
        RenderHeaderCell(b, 2, "Elo", "width:70px;text-align:right", c => c.Elo);
        RenderHeaderCell(b, 3, "Titre", "width:50px;text-align:center");
        RenderHeaderCell(b, 4, "Club", sortBy: c => c.Club ?? string.Empty);
        RenderHeaderCell(b, 5, "Source", "width:100px;text-align:center");
    }

    private static void RenderHeaderCell(RenderTreeBuilder b, int sequence, string title,
        string? style = null, Func<RegistrationCandidate, object>? sortBy = null)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<MudTh>(0);
        if (style is not null) b.AddComponentParameter(1, "Style", style);
        // With no sort key the header is plain text; otherwise the title is wrapped in a sort
        // label bound to that key.
        b.AddComponentParameter(2, "ChildContent", sortBy is null
            ? Text(title)
            : (RenderFragment)(sb =>
            {
                sb.OpenComponent<MudTableSortLabel<RegistrationCandidate>>(0);
                sb.AddComponentParameter(1, "SortBy", sortBy);
                sb.AddComponentParameter(2, "ChildContent", Text(title));
                sb.CloseComponent();
            }));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Returns one fragment per row with the candidate captured; the new-player icon reads
    /// _newPlayerIds at render time.
    /// </summary>
    private RenderFragment RenderRow(RegistrationCandidate context) => b =>
    {
        RenderCell(b, 0, "Nom", null, nb =>
        {
            nb.OpenElement(0, "strong");
            nb.AddContent(1, context.FullName);
            nb.CloseElement();
            // Marks players created in this dialog; club-imported players that already existed get
            // no icon.
            if (context.LocalPlayer is not null && _newPlayerIds.Contains(context.LocalPlayer.Id))
                RenderIcon(nb, 2, Icons.Material.Filled.FiberNew, "vertical-align:middle;margin-left:4px;");
        });
        RenderCell(b, 1, "Fede", "text-align:center;", fb =>
        {
            fb.OpenComponent<FlagCell>(0);
            fb.AddComponentParameter(1, "Federation", context.Federation);
            fb.CloseComponent();
        });
        // An Elo of 0 or less shows as a dash; online rows with no standard or national rating get
        // 0 in RebuildCandidates.
        RenderCell(b, 2, "Elo", "text-align:right;", Text(context.Elo > 0 ? context.Elo.ToString() : "-"));
        RenderCell(b, 3, "Titre", "text-align:center;color:var(--mud-palette-primary);font-weight:600;",
            Text(context.Title != FideTitle.None ? context.Title.ToString() : ""));
        RenderCell(b, 4, "Club", null, Text(context.Club ?? "-"));
        RenderCell(b, 5, "Source", "text-align:center;", sb => RenderSourceChip(sb, context.Source));
    };

    private static void RenderCell(RenderTreeBuilder b, int sequence, string label, string? style, RenderFragment content)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<MudTd>(0);
        b.AddComponentParameter(1, "DataLabel", label);
        if (style is not null) b.AddComponentParameter(2, "Style", style);
        b.AddComponentParameter(3, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Each case uses its own sequence number; an enum value outside these four renders nothing.
    /// </summary>
    private static void RenderSourceChip(RenderTreeBuilder b, CandidateSource source)
    {
        switch (source)
        {
            case CandidateSource.Local:
                RenderChip(b, 0, Color.Default, Variant.Outlined, "Base");
                break;
            case CandidateSource.OnlineFfeFide:
                RenderChip(b, 1, Color.Success, Variant.Filled, "FFE+FIDE");
                break;
            case CandidateSource.OnlineFide:
                RenderChip(b, 2, Color.Secondary, Variant.Outlined, "FIDE");
                break;
            case CandidateSource.OnlineFfe:
                RenderChip(b, 3, Color.Primary, Variant.Outlined, "FFE");
                break;
        }
    }

    /// <summary>
    /// Message chosen by state: an empty search gives a prompt, a pending online search gives a
    /// waiting text, and otherwise nothing matched.
    /// </summary>
    private void RenderNoRecords(RenderTreeBuilder b)
    {
        var message = string.IsNullOrWhiteSpace(_search)
            ? "Tapez un nom, un club ou un ID FIDE pour rechercher dans la base et en ligne."
            : _onlineLoading
                ? "Recherche en cours sur FFE et FIDE..."
                : "Aucun resultat. Vous pouvez saisir un joueur manuellement.";

        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.body2);
        b.AddComponentParameter(2, "Color", Color.Secondary);
        b.AddComponentParameter(3, "Class", "pa-4");
        b.AddComponentParameter(4, "Align", Align.Center);
        b.AddComponentParameter(5, "ChildContent", Text(message));
        b.CloseComponent();
    }

    /// <summary>
    /// Footer in three groups: tool buttons on the left, selection summary in the middle, cancel
    /// and submit on the right.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display:flex;justify-content:space-between;align-items:center;width:100%;padding:0 8px;gap:12px;flex-wrap:wrap;");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "style", "display:flex;gap:8px;");
        RenderToolButton(b, 4, "Charger tous les licencies d'un club FFE en une fois",
            Icons.Material.Filled.Groups, OpenClubImport, "Importer un club FFE");
        RenderToolButton(b, 5, "Creer un joueur sans licence FFE/FIDE",
            Icons.Material.Filled.Edit, OpenManualEntry, "Saisir manuellement");
        b.CloseElement();

        b.OpenComponent<MudText>(6);
        b.AddComponentParameter(7, "Typo", Typo.body2);
        b.AddComponentParameter(8, "Color", Color.Default);
        b.AddComponentParameter(9, "Style", "flex:1;text-align:center;min-width:160px;");
        b.AddComponentParameter(10, "ChildContent", (RenderFragment)RenderSelectionSummary);
        b.CloseComponent();

        b.OpenElement(11, "div");
        b.AddAttribute(12, "style", "display:flex;gap:8px;");
        b.OpenComponent<MudButton>(13);
        b.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddComponentParameter(15, "Variant", Variant.Text);
        b.AddComponentParameter(16, "Disabled", _busy);
        b.AddComponentParameter(17, "ChildContent", Text("Annuler"));
        b.CloseComponent();
        b.OpenComponent<MudButton>(18);
        b.AddComponentParameter(19, "Variant", Variant.Filled);
        // Turns red when the selection exceeds MaxSelectable, e.g. 5 selected with a maximum of 4;
        // with no maximum it stays primary.
        b.AddComponentParameter(20, "Color",
            !MaxSelectable.HasValue || _selected.Count <= MaxSelectable.Value ? Color.Primary : Color.Error);
        b.AddComponentParameter(21, "StartIcon", Icons.Material.Filled.PersonAdd);
        b.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        // Disabled with an empty selection or while busy.
        b.AddComponentParameter(23, "Disabled", _selected.Count == 0 || _busy);
        b.AddComponentParameter(24, "ChildContent", (RenderFragment)RenderSubmitLabel);
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// onClick is wrapped in an EventCallback bound to this component, so Blazor re-renders it
    /// after the returned task completes.
    /// </summary>
    private void RenderToolButton(RenderTreeBuilder b, int sequence, string tooltip, string icon, Func<Task> onClick, string label)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<MudTooltip>(0);
        b.AddComponentParameter(1, "Text", tooltip);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(tb =>
        {
            tb.OpenComponent<MudButton>(0);
            tb.AddComponentParameter(1, "Variant", Variant.Outlined);
            tb.AddComponentParameter(2, "Size", Size.Small);
            tb.AddComponentParameter(3, "StartIcon", icon);
            tb.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            tb.AddComponentParameter(5, "Disabled", _busy);
            tb.AddComponentParameter(6, "ChildContent", Text(label));
            tb.CloseComponent();
        }));
        b.CloseComponent();
        b.CloseRegion();
    }

    private void RenderSelectionSummary(RenderTreeBuilder b)
    {
        // Renders nothing when no row is selected, leaving the centre of the footer empty.
        if (_selected.Count == 0) return;

        RenderIcon(b, 0, Icons.Material.Filled.CheckCircle, "vertical-align:middle;margin-right:4px;");
        b.AddContent(1, $"{_selected.Count} selectionne(s)");
        // The new count covers every player created in this dialog, whether selected or not.
        if (_newPlayerIds.Count > 0)
        {
            b.AddContent(2, " — ");
            RenderIcon(b, 3, Icons.Material.Filled.FiberNew, "vertical-align:middle;");
            b.AddContent(4, $"{_newPlayerIds.Count} nouveau(x)");
        }
    }

    private void RenderSubmitLabel(RenderTreeBuilder b)
    {
        if (_busy)
        {
            b.OpenComponent<MudProgressCircular>(0);
            b.AddComponentParameter(1, "Size", Size.Small);
            b.AddComponentParameter(2, "Indeterminate", true);
            b.AddComponentParameter(3, "Class", "mr-2");
            b.CloseComponent();
        }
        // The spinner appears before the label only while busy; the count follows each selection
        // change.
        b.AddContent(4, $"Inscrire ({_selected.Count})");
    }

    private static void RenderChip(RenderTreeBuilder b, int sequence, Color color, Variant variant, string text)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<MudChip<string>>(0);
        b.AddComponentParameter(1, "Size", Size.Small);
        b.AddComponentParameter(2, "Color", color);
        b.AddComponentParameter(3, "Variant", variant);
        b.AddComponentParameter(4, "ChildContent", Text(text));
        b.CloseComponent();
        b.CloseRegion();
    }

    private static void RenderIcon(RenderTreeBuilder b, int sequence, string icon, string style)
    {
        b.OpenRegion(sequence);
        b.OpenComponent<MudIcon>(0);
        b.AddComponentParameter(1, "Icon", icon);
        b.AddComponentParameter(2, "Color", Color.Success);
        b.AddComponentParameter(3, "Size", Size.Small);
        b.AddComponentParameter(4, "Style", style);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Wraps a string as a fragment with sequence 0, for any MudBlazor parameter that expects a
    /// RenderFragment.
    /// </summary>
    private static RenderFragment Text(string text) => b => b.AddContent(0, text);

    // ─────────────────────────────────────────────
    //  RECHERCHE
    // ─────────────────────────────────────────────

    /// <summary>
    /// Appele a chaque frappe. Les filtres locaux sont synchrones (simples comparaisons in-memory),
    /// la recherche FFE/FIDE est debouncee et annulable.
    /// </summary>
    private async Task OnSearchInput(string value)
    {
        // A null value from the text field becomes an empty string.
        _search = value ?? string.Empty;

        // La frappe suivante invalide toute recherche en cours
        _searchCts?.Cancel();

        // Local filtering runs and renders before any await, so local matches update on every
        // keystroke whatever the online search is doing.
        RebuildCandidates();
        StateHasChanged();

        // The threshold counts trimmed characters: "  Kas " is 3 and clears the online results,
        // while "Kasp" is 4 and starts the online search.
        var q = _search.Trim();
        if (q.Length < 4)
        {
            // Short queries drop the previous online rows and rebuild; _searchCts keeps the source
            // just cancelled above.
            _onlineResults = new();
            _onlineLoading = false;
            RebuildCandidates();
            StateHasChanged();
            return;
        }

        // A fresh source per search. The local cts and ct keep this call bound to its own token
        // even after a newer keystroke replaces the field.
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        var ct = cts.Token;

        try
        {
            // Debounce : on attend un peu pour regrouper les frappes rapides
            await Task.Delay(500, ct);

            // Reached only if no newer keystroke arrived within 500 ms, so the spinner covers the
            // service call alone.
            _onlineLoading = true;
            StateHasChanged();

            // A cancellation thrown by the service lands in the OperationCanceledException branch
            // and stays silent; any other failure is shown as a warning snackbar.
            var results = await SearchService.SearchAsync(q, ct);

            // Checked again after the call in case the service returned despite a cancellation
            // request; otherwise stale results would overwrite those of a newer search.
            if (ct.IsCancellationRequested) return;

            _onlineResults = results;
            RebuildCandidates();
        }
        catch (OperationCanceledException)
        {
            // Remplacee par une frappe plus recente — on ignore
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Recherche en ligne : {ex.Message}", Severity.Warning);
        }
        finally
        {
            // Only the latest search may clear the spinner and show the fallback notice. An older,
            // cancelled call sees a different source here and leaves the UI alone. This block also
            // runs after the early return above.
            if (ReferenceEquals(cts, _searchCts))
            {
                _onlineLoading = false;
                Helpers.FfeApiFallbackNotice.Show(Snackbar, FallbackNotifier);
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Recalcule la liste des candidats affichee dans la table.
    /// Un joueur deja en base (local) prime toujours sur son resultat en ligne.
    /// </summary>
    private void RebuildCandidates()
    {
        // Local rows come first, then online rows, each block keeping its own ordering.
        var list = new List<RegistrationCandidate>();

        // Joueurs deja en base, pour deduppliquer les resultats en ligne
        var existingFideIds = _localPlayers
            .Where(p => !string.IsNullOrWhiteSpace(p.FideId))
            .Select(p => p.FideId!.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Ids are compared trimmed and case-insensitively against online FfeId values, e.g. a
        // local " abc " hides an online row whose FfeId is "ABC".
        var existingFfeIds = _localPlayers
            .Where(p => !string.IsNullOrWhiteSpace(p.NationalId))
            .Select(p => p.NationalId!.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // 1) Base locale (filtree, limitee) — les joueurs crees ou importes dans cette session sont toujours visibles
        var localMatches = (string.IsNullOrWhiteSpace(_search)
                ? _localPlayers.Where(p => _newPlayerIds.Contains(p.Id) || _clubImportedIds.Contains(p.Id))
                : _localPlayers.Where(p =>
                    p.FullName.Contains(_search, StringComparison.OrdinalIgnoreCase) ||
                    (p.Club != null && p.Club.Contains(_search, StringComparison.OrdinalIgnoreCase)) ||
                    (p.Federation != null && p.Federation.Contains(_search, StringComparison.OrdinalIgnoreCase)) ||
                    (p.FideId != null && p.FideId.Contains(_search, StringComparison.OrdinalIgnoreCase)) ||
                    (p.NationalId != null && p.NationalId.Contains(_search, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(p => p.GetEffectiveElo())
            .ThenBy(p => p.FullName)
            .Take(200);

        // The cap of 200 is applied after sorting by effective Elo, so with a broad query the
        // lowest-rated matches are left out.
        foreach (var player in localMatches)
        {
            // The key is prefixed with L: and the player id. A cached candidate is reused only if
            // it still points to the same Player instance, so replacing the object in
            // _localPlayers rebuilds the row.
            var key = $"L:{player.Id}";
            if (!_candidateCache.TryGetValue(key, out var cached) || !ReferenceEquals(cached.LocalPlayer, player))
            {
                cached = new RegistrationCandidate
                {
                    Key = key,
                    FullName = player.FullName,
                    Federation = player.Federation,
                    Elo = player.GetEffectiveElo(),
                    Title = player.FideTitle,
                    Club = player.Club,
                    Source = CandidateSource.Local,
                    LocalPlayer = player
                };
                _candidateCache[key] = cached;
            }
            list.Add(cached);
        }

        // 2) Resultats en ligne (exclure ceux deja en base)
        var onlineMatches = _onlineResults
            .Where(o =>
                (string.IsNullOrWhiteSpace(o.FideId) || !existingFideIds.Contains(o.FideId.Trim())) &&
                (string.IsNullOrWhiteSpace(o.FfeId) || !existingFfeIds.Contains(o.FfeId.Trim())))
            .OrderBy(o => SourceRank(o.Source))
            .ThenByDescending(o => o.EloStandard ?? o.NationalRating ?? 0)
            .ThenBy(o => o.LastName);

        // Online rows whose FideId or FfeId matches a local player were filtered out above, so a
        // local player always wins over its online copy. Ties in source rank are ordered by
        // standard Elo, then national rating, then last name.
        foreach (var dto in onlineMatches)
        {
            // The key falls back from FideId to FfeId to last name, first name and birth year. Two
            // id-less results with the same name and year therefore share one key and one cached
            // candidate.
            var key = "O:" + (dto.FideId ?? dto.FfeId ?? $"{dto.LastName}|{dto.FirstName}|{dto.BirthYear}");
            // The cached candidate is rebuilt when its stored DTO differs from the current one by
            // the != operator.
            if (!_candidateCache.TryGetValue(key, out var cached) || cached.OnlineDto != dto)
            {
                // FullName example: LastName "DUPONT" and FirstName "Jean" give "Dupont Jean". Elo
                // takes EloStandard, then NationalRating, then 0.
                cached = new RegistrationCandidate
                {
                    Key = key,
                    FullName = (Capitalize(dto.LastName) + " " + dto.FirstName).Trim(),
                    Federation = dto.Federation,
                    Elo = dto.EloStandard ?? dto.NationalRating ?? 0,
                    Title = ParseFideTitle(dto.Title),
                    Club = dto.Club,
                    Source = MapSource(dto.Source),
                    OnlineDto = dto
                };
                _candidateCache[key] = cached;
            }
            list.Add(cached);
        }

        _candidates = list;

        // Retirer de la selection les candidats qui ne sont plus visibles (apres un changement de recherche)
        if (_selected.Count > 0)
        {
            // The selection is pruned by key rather than by reference, so a selected row that
            // drops out of the table after a new query is unticked and will not be submitted.
            var keepKeys = list.Select(c => c.Key).ToHashSet();
            _selected.RemoveWhere(c => !keepKeys.Contains(c.Key));
        }
    }

    /// <summary>
    /// Orders online results FFE+FIDE first, then FIDE, then FFE, then any other source label.
    /// </summary>
    private static int SourceRank(string source) => source switch
    {
        "FFE+FIDE" => 0,
        "FIDE" => 1,
        "FFE" => 2,
        _ => 3
    };

    /// <summary>
    /// Any unrecognised source label is shown as FFE.
    /// </summary>
    private static CandidateSource MapSource(string source) => source switch
    {
        "FFE+FIDE" => CandidateSource.OnlineFfeFide,
        "FIDE" => CandidateSource.OnlineFide,
        "FFE" => CandidateSource.OnlineFfe,
        _ => CandidateSource.OnlineFfe
    };

    // ─────────────────────────────────────────────
    //  IMPORT DE CLUB
    // ─────────────────────────────────────────────

    private async Task OpenClubImport()
    {
        // PlayerSearchDialog is opened in club mode, with the tournament name and registration
        // count passed through. Only a non-empty List<UnifiedPlayerDto> result is used; a cancel
        // or any other data returns without change.
        var parameters = new DialogParameters<PlayerSearchDialog>();
        parameters.Add(x => x.ClubOnly, true);
        parameters.Add(x => x.TournamentName, TournamentName);
        parameters.Add(x => x.CurrentRegistrationCount, CurrentRegistrationCount);
        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraExtraLarge,
            FullWidth = true,
            CloseButton = true,
            CloseOnEscapeKey = true
        };
        var dialog = await DialogService.ShowAsync<PlayerSearchDialog>("Importer un club FFE", parameters, options);
        var result = await dialog.Result;

        if (result is null || result.Canceled) return;
        if (result.Data is not List<UnifiedPlayerDto> dtos || dtos.Count == 0) return;

        // _busy disables the footer buttons while players are looked up and stored one by one.
        _busy = true;
        StateHasChanged();
        try
        {
            int imported = 0;
            int alreadyHere = 0;

            foreach (var dto in dtos)
            {
                Player player;
                // Each player is looked up by FIDE and FFE id before anything is created.
                var existing = await PlayerRepo.FindDuplicateAsync(dto.FideId, dto.FfeId);
                if (existing is not null)
                {
                    // Players skipped here are counted in neither total of the summary message.
                    if (!_localPlayers.Any(p => p.Id == existing.Id))
                    {
                        // Joueur en base mais absent de la liste disponible : deja inscrit
                        Snackbar.Add($"{existing.FullName} est deja inscrit a ce tournoi.", Severity.Info);
                        continue;
                    }

                    player = existing;
                    alreadyHere++;
                    // Marks the existing player so it stays listed when the search box is empty.
                    _clubImportedIds.Add(existing.Id);
                }
                else
                {
                    // Mapping goes through UnifiedPlayerMapper. A failed AddAsync reports the
                    // error and moves on to the next player, leaving earlier imports stored.
                    player = UnifiedDtoToPlayer(dto);
                    try
                    {
                        await PlayerRepo.AddAsync(player);
                    }
                    catch (Exception ex)
                    {
                        Snackbar.Add($"Erreur import {player.FullName} : {ex.Message}", Severity.Error);
                        continue;
                    }

                    // Inserted at the front of the local copy so RebuildCandidates can list it.
                    _localPlayers.Insert(0, player);
                    _newPlayerIds.Add(player.Id);
                    imported++;
                }

                // Le joueur apparait immediatement dans la table (remplace son resultat "online"),
                // puis il est coche — mise a jour progressive pendant l'import
                RebuildCandidates();
                // The rebuild runs once per player so the new local row replaces the online row
                // with the same id, and only then is the matching candidate ticked. If the player
                // falls outside the 200-row cap, no candidate is found and it stays unticked.
                var candidate = _candidates.FirstOrDefault(c => c.LocalPlayer?.Id == player.Id);
                if (candidate is not null) _selected.Add(candidate);
            }

            // The summary counts only players stored or found here; skipped or failed players
            // appear in their own messages.
            if (imported > 0 || alreadyHere > 0)
            {
                Snackbar.Add(
                    $"{imported} joueur(s) ajoute(s) a la base, {alreadyHere} deja present(s) — tous selectionnes.",
                    Severity.Success);
            }
        }
        finally
        {
            // Ceinture et bretelles : on remet la liste dans un etat propre meme si quelque chose ci-dessus a echoue
            RebuildCandidates();
            _busy = false;
            // After this reset, a set TournamentName with a non-empty selection makes the import
            // call Submit. Submit closes this dialog with every selected row, including rows
            // ticked before the import.
            StateHasChanged();
        }

        // En un clic : si on a importe via la recherche (TournamentName fourni), on inscrit directement
        if (!string.IsNullOrWhiteSpace(TournamentName) && _selected.Count > 0)
            await Submit();
    }

    // ─────────────────────────────────────────────
    //  SAISIE MANUELLE
    // ─────────────────────────────────────────────

    /// <summary>
    /// Ouvre PlayerEditDialog. En cas de succes, le joueur cree est propage
    /// (liste source + table + case cochee automatiquement).
    /// </summary>
    private async Task OpenManualEntry()
    {
        var dialogOptions = new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true,
            CloseButton = true,
            CloseOnEscapeKey = true
        };
        // Joueurs deja en base avant la saisie, inscrits au tournoi compris (absents de _localPlayers)
        var existingIds = (await PlayerRepo.GetAllAsync()).Select(p => p.Id).ToHashSet();
        // PlayerEditDialog gets no parameters. New players are found by comparing all stored ids
        // before and after it, so anything stored during the dialog counts as new.
        var dialog = await DialogService.ShowAsync<PlayerEditDialog>("Nouveau joueur", dialogOptions);
        var result = await dialog.Result;

        // Only a Data value of exactly true counts as success.
        if (result is null || result.Canceled || result.Data is not true)
            return; // Annule

        // Retrouver le(s) joueur(s) cree(s) par le dialogue
        var allPlayers = await PlayerRepo.GetAllAsync();
        var newPlayers = allPlayers.Where(p => !existingIds.Contains(p.Id)).ToList();

        foreach (var np in newPlayers)
        {
            // Each new player goes to the front of the local copy and into _newPlayerIds, which
            // keeps it visible with an empty search and flags it with the new icon.
            _localPlayers.Insert(0, np);
            _newPlayerIds.Add(np.Id);
        }

        RebuildCandidates();

        // Ticking has to follow the rebuild, because candidates only exist once RebuildCandidates
        // has created them.
        foreach (var np in newPlayers)
        {
            var candidate = _candidates.FirstOrDefault(c => c.LocalPlayer?.Id == np.Id);
            if (candidate is not null) _selected.Add(candidate);
        }

        StateHasChanged();
    }

    // ─────────────────────────────────────────────
    //  VALIDATION
    // ─────────────────────────────────────────────

    private async Task Submit()
    {
        // Busy is set and rendered before the first await, so the buttons are disabled while
        // online rows are stored.
        _busy = true;
        StateHasChanged();
        var resultIds = new List<Guid>();
        try
        {
            // Each selected row yields at most one id: local rows give their own id, and online
            // rows give the id of a stored duplicate or of a newly added player.
            foreach (var candidate in _selected)
            {
                // Joueur deja en base : directement ajoute
                if (candidate.LocalPlayer is not null)
                {
                    resultIds.Add(candidate.LocalPlayer.Id);
                    continue;
                }

                // Resultat en ligne : import sur place (eviter les doublons via FIDE/FFE)
                var dto = candidate.OnlineDto;
                // A candidate with neither a local player nor a DTO is skipped; RebuildCandidates
                // always sets one of the two.
                if (dto is null) continue;

                var existing = await PlayerRepo.FindDuplicateAsync(dto.FideId, dto.FfeId);
                if (existing is not null)
                {
                    resultIds.Add(existing.Id);
                    continue;
                }

                // A failed add is reported and leaves that row out of the result; the remaining
                // rows are still processed.
                try
                {
                    var imported = UnifiedDtoToPlayer(dto);
                    await PlayerRepo.AddAsync(imported);
                    resultIds.Add(imported.Id);
                }
                catch (Exception ex)
                {
                    Snackbar.Add($"Erreur import {dto.LastName} {dto.FirstName} : {ex.Message}", Severity.Error);
                }
            }
        }
        finally
        {
            _busy = false;
        }

        // Closes with the collected ids even if some imports failed; the caller receives a
        // List<Guid>.
        MudDialog.Close(DialogResult.Ok(resultIds));
    }

    /// <summary>
    /// Cancels the hosting dialog without a result list.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();

    // ─────────────────────────────────────────────
    //  HELPERS
    // ─────────────────────────────────────────────

    private static Player UnifiedDtoToPlayer(UnifiedPlayerDto dto)
        => Helpers.UnifiedPlayerMapper.ToPlayer(dto);

    /// <summary>
    /// Upper-cases the first character and lower-cases the rest, e.g. "DUPONT" becomes "Dupont" and
    /// "de la tour" becomes "De la tour"; null or empty input is returned as is.
    /// </summary>
    private static string Capitalize(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s[1..].ToLower();

    /// <summary>
    /// Case-insensitive match of the eight listed titles; null, empty or any other text gives
    /// FideTitle.None.
    /// </summary>
    private static FideTitle ParseFideTitle(string? title)
        => title?.ToUpperInvariant() switch
        {
            "GM" => FideTitle.GM,
            "WGM" => FideTitle.WGM,
            "IM" => FideTitle.IM,
            "WIM" => FideTitle.WIM,
            "FM" => FideTitle.FM,
            "WFM" => FideTitle.WFM,
            "CM" => FideTitle.CM,
            "WCM" => FideTitle.WCM,
            _ => FideTitle.None
        };

    /// <summary>Candidat a presenter/inscrire dans le tournoi, quelle que soit son origine.</summary>
    private sealed class RegistrationCandidate
    {
        /// <summary>
        /// Stable identity used for the cache and for pruning the selection, prefixed L: for local
        /// rows and O: for online rows.
        /// </summary>
        public required string Key { get; init; }
        public required string FullName { get; init; }
        public string? Federation { get; init; }
        /// <summary>
        /// Effective Elo for local players; for online ones, standard Elo, then national rating,
        /// then 0.
        /// </summary>
        public int Elo { get; init; }
        public FideTitle Title { get; init; } = FideTitle.None;
        public string? Club { get; init; }
        public required CandidateSource Source { get; init; }
        /// <summary>
        /// Set for local rows only; Submit returns its stored id without any lookup.
        /// </summary>
        public Player? LocalPlayer { get; init; }
        /// <summary>
        /// Set for online rows only; Submit turns it into a stored player when the dialog is
        /// submitted.
        /// </summary>
        public UnifiedPlayerDto? OnlineDto { get; init; }
    }

    /// <summary>
    /// One local value and three online source labels; MapSource never yields Local.
    /// </summary>
    private enum CandidateSource
    {
        Local,
        OnlineFfe,
        OnlineFide,
        OnlineFfeFide
    }
}
