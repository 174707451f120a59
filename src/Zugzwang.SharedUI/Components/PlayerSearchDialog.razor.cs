/*
 * Shows a MudBlazor dialog, built by hand with RenderTreeBuilder, that finds chess players in one
 * of two ways: a free-text search through IPlayerSearchService, or a list of one club's licensees
 * loaded through IFfeService. Outside club mode, a click on a row closes the dialog with that
 * single UnifiedPlayerDto. In club mode the user ticks rows and can enrich the ticked players with
 * FIDE data one at a time. If TournamentName is set, a confirmation dialog must be accepted before
 * the dialog closes with the list. Every view reads the same private fields, so each async handler
 * updates them and calls StateHasChanged both before and after awaiting a service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// The whole UI comes from BuildRenderTree and the builder helpers below it. Every handler is wired
/// through EventCallback.Factory with this component as receiver, so Blazor re-renders the dialog
/// after each callback finishes.
/// </summary>
public class PlayerSearchDialog : ComponentBase
{
    /// <summary>
    /// SVG markup strings passed as the Icon parameter of MudIcon and the StartIcon parameter of
    /// MudButton. GroupsIcon marks club features, and PersonSearchIcon appears in the title when
    /// the dialog is not club-only.
    /// </summary>
    private const string GroupsIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><g><path d=\"M12,12.75c1.63,0,3.07,0.39,4.24,0.9c1.08,0.48,1.76,1.56,1.76,2.73L18,18H6l0-1.61c0-1.18,0.68-2.26,1.76-2.73 C8.93,13.14,10.37,12.75,12,12.75z M4,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C2,12.1,2.9,13,4,13z M5.13,14.1 C4.76,14.04,4.39,14,4,14c-0.99,0-1.93,0.21-2.78,0.58C0.48,14.9,0,15.62,0,16.43V18l4.5,0v-1.61C4.5,15.56,4.73,14.78,5.13,14.1z M20,13c1.1,0,2-0.9,2-2c0-1.1-0.9-2-2-2s-2,0.9-2,2C18,12.1,18.9,13,20,13z M24,16.43c0-0.81-0.48-1.53-1.22-1.85 C21.93,14.21,20.99,14,20,14c-0.39,0-0.76,0.04-1.13,0.1c0.4,0.68,0.63,1.46,0.63,2.29V18l4.5,0V16.43z M12,6c1.66,0,3,1.34,3,3 c0,1.66-1.34,3-3,3s-3-1.34-3-3C9,7.34,10.34,6,12,6z\"/></g>";
    private const string PersonSearchIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><circle cx=\"10\" cy=\"8\" r=\"4\"/><path d=\"M10.35,14.01C7.62,13.91,2,15.27,2,18v2h9.54C9.07,17.24,10.31,14.11,10.35,14.01z\"/><path d=\"M19.43,18.02C19.79,17.43,20,16.74,20,16c0-2.21-1.79-4-4-4s-4,1.79-4,4c0,2.21,1.79,4,4,4c0.74,0,1.43-0.22,2.02-0.57 L20.59,22L22,20.59L19.43,18.02z M16,18c-1.1,0-2-0.9-2-2c0-1.1,0.9-2,2-2s2,0.9,2,2C18,17.1,17.1,18,16,18z\"/></g></g>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    private const string DownloadIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>";
    private const string ArrowBackIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20v-2z\"/>";
    private const string CloudDownloadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM17 13l-5 5-5-5h3V9h4v4h3z\"/>";
    private const string CancelIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z\"/>";

    /// <summary>
    /// Used only by TryEnrichFromFide, for one name lookup per player during enrichment.
    /// </summary>
    [Inject] private Zugzwang.Application.Interfaces.IFideService FideService { get; set; } = default!;

    /// <summary>
    /// Cascaded by the dialog host. Close and Cancel end this dialog and hand the result to whoever
    /// opened it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    /// <summary>
    /// Provides club search (SearchClubsAsync) and the club roster (GetPlayersByClubAsync).
    /// </summary>
    [Inject] private IFfeService FfeService { get; set; } = default!;
    /// <summary>
    /// Runs the combined player search. Its results carry a Source string, which the table turns
    /// into a coloured chip.
    /// </summary>
    [Inject] private IPlayerSearchService SearchService { get; set; } = default!;
    /// <summary>
    /// Passed together with Snackbar to Helpers.FfeApiFallbackNotice.Show after every service call,
    /// inside each finally block, so the notice runs whether the call succeeded or failed.
    /// </summary>
    [Inject] private Zugzwang.Application.Services.FfeApiFallbackNotifier FallbackNotifier { get; set; } = default!;

    /// <summary>
    /// When this is not blank, OnInitializedAsync copies it into the search box and runs Search
    /// once.
    /// </summary>
    [Parameter] public string? InitialQuery { get; set; }
    /// <summary>
    /// Forwarded unchanged as CurrentCount to the confirmation dialog. It stays -1 when the caller
    /// does not set it.
    /// </summary>
    [Parameter] public int CurrentRegistrationCount { get; set; } = -1;
    /// <summary>
    /// When true, the dialog hides the player-search row, the title chip and the Retour button, so
    /// club search is the only way in.
    /// </summary>
    [Parameter] public bool ClubOnly { get; set; }
    /// <summary>
    /// A non-blank value adds the confirmation dialog step to ImportSelected before the dialog
    /// closes.
    /// </summary>
    [Parameter] public string? TournamentName { get; set; }

    /// <summary>
    /// True while a service call is awaited. It disables both search buttons and shows the progress
    /// bar in place of any results.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only once a search or club load has finished, even when it failed. This lets the
    /// empty-result alert tell "nothing found" apart from "not searched yet".
    /// </summary>
    private bool _searched;
    private string _query = "";
    private string _clubSearch = "";
    /// <summary>
    /// The trimmed text of the latest player search, quoted in the "no player found" alert.
    /// </summary>
    private string _lastQuery = "";
    /// <summary>
    /// Club search hits. They are listed only while not in club mode, and BackToSearch clears them.
    /// </summary>
    private List<FfeClubDto> _clubResults = [];
    private string _loadingMessage = "Recherche en cours sur FFE et FIDE...";
    /// <summary>
    /// The list the table pages through. It holds either the player-search results or the loaded
    /// club's players, depending on _clubMode.
    /// </summary>
    private List<UnifiedPlayerDto> _results = [];
    /// <summary>
    /// Number of rows per page. For example, 120 results give 3 pages, and page 3 shows rows 101 to
    /// 120.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// The largest standard-rating difference PickByEloProximity accepts between an FFE player and
    /// a FIDE candidate.
    /// </summary>
    private const int MaxEloGap = 50;
    /// <summary>
    /// The current page, counted from 1. Both modes use it, and every code path that replaces
    /// _results resets it to 1.
    /// </summary>
    private int _clubPage = 1;
    private string _clubName = "";
    /// <summary>
    /// Set by a successful LoadClub. It switches the table to checkbox selection with an import
    /// button, and stops a row click from closing the dialog.
    /// </summary>
    private bool _clubMode;
    /// <summary>
    /// The selection is kept as SelectionKey strings rather than object references. SelectedCount,
    /// the checkboxes and ImportSelected all match rows back by recomputing each row's key.
    /// </summary>
    private HashSet<string> _selectedKeys = [];
    /// <summary>
    /// Drives the header checkbox. LoadClub sets it to false, matching the empty selection, before
    /// any club table is shown.
    /// </summary>
    private bool _allSelected = true;
    /// <summary>
    /// Bound to the "Enrichir FIDE" checkbox. When false, ImportSelected skips FIDE lookups
    /// entirely.
    /// </summary>
    private bool _enrichFide = true;
    /// <summary>
    /// True only while the enrichment loop runs. It shows the progress panel and disables the
    /// Retour and import buttons.
    /// </summary>
    private bool _enriching;
    /// <summary>
    /// Players processed so far. Together with _enrichTotal it gives the progress bar percentage.
    /// </summary>
    private int _enrichDone;
    private int _enrichTotal;
    /// <summary>
    /// Counts lookups that replaced a player with an enriched copy. It is shown live and in the
    /// final snackbar.
    /// </summary>
    private int _enrichMatched;
    /// <summary>
    /// Exists only while enrichment runs and is disposed and set to null afterwards, so
    /// CancelEnrichment does nothing outside that window.
    /// </summary>
    private CancellationTokenSource? _enrichCts;
    /// <summary>
    /// Holds the last successful search's list (the same instance assigned to _results), which
    /// BackToSearch puts back after leaving a club view.
    /// </summary>
    private List<UnifiedPlayerDto> _savedSearchResults = [];

    /// <summary>
    /// Rounds up. For example, 0 results give 0 pages, 50 give 1 and 51 give 2; the pager appears
    /// only above 1.
    /// </summary>
    private int PageCount => (int)Math.Ceiling(_results.Count / (double)PageSize);

    /// <summary>
    /// On page 2, rows 50 to 99 of _results are taken, counting from 0.
    /// </summary>
    private IEnumerable<UnifiedPlayerDto> PagedResults =>
        _results.Skip((_clubPage - 1) * PageSize).Take(PageSize);

    /// <summary>
    /// Identity used for selection, in priority order: FfeId, then FideId, then last name, first
    /// name and birth year. For example, FfeId "A1" gives "ffe:A1" even when a FideId is also
    /// present.
    /// </summary>
    private static string SelectionKey(UnifiedPlayerDto p) =>
        !string.IsNullOrWhiteSpace(p.FfeId) ? $"ffe:{p.FfeId}"
        : !string.IsNullOrWhiteSpace(p.FideId) ? $"fide:{p.FideId}"
        : $"name:{p.LastName}|{p.FirstName}|{p.BirthYear}";

    /// <summary>
    /// Counts rows across all pages, not just the visible page. It is recomputed on every render.
    /// </summary>
    private int SelectedCount => _results.Count(p => _selectedKeys.Contains(SelectionKey(p)));

    /// <summary>
    /// The dialog has three fragments: title, content grid and actions. Sequence numbers are fixed
    /// literals tied to each source position, so Blazor's diff can match frames between renders;
    /// they must not be computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Style", "min-width:900px;");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenElement(3, "div");
            title.AddAttribute(4, "style", "display:flex;align-items:center;gap:10px;");
            title.OpenComponent<MudIcon>(5);
            // Both the icon and the heading text switch on ClubOnly.
            title.AddComponentParameter(6, "Icon", ClubOnly ? GroupsIcon : PersonSearchIcon);
            title.AddComponentParameter(7, "Size", Size.Large);
            title.CloseComponent();
            title.OpenComponent<MudText>(9);
            title.AddComponentParameter(10, "Typo", Typo.h6);
            title.AddAttribute(11, "ChildContent", (RenderFragment)(text =>
                text.AddContent(12, ClubOnly ? "Importer un club FFE" : "Recherche joueur")));
            title.CloseComponent();
            // The "FFE + FIDE" chip labels only the combined player search, so it is left out in
            // club-only mode.
            if (!ClubOnly)
            {
                title.OpenComponent<MudChip<string>>(13);
                title.AddComponentParameter(14, "Size", Size.Small);
                title.AddComponentParameter(15, "Variant", Variant.Outlined);
                title.AddComponentParameter(16, "Color", Color.Info);
                title.AddAttribute(17, "ChildContent", (RenderFragment)(chip => chip.AddContent(18, "FFE + FIDE")));
                title.CloseComponent();
            }
            title.CloseElement();
        }));
        builder.AddAttribute(19, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudGrid>(20);
            // The body is built by BuildGridContent, which in turn calls the club and player table
            // builders.
            content.AddAttribute(21, "ChildContent", (RenderFragment)BuildGridContent);
            content.CloseComponent();
        }));
        builder.AddAttribute(352, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(353);
            actions.AddComponentParameter(354, "Variant", Variant.Text);
            // Annuler calls Cancel, which closes the dialog through MudDialog.Cancel with no data.
            actions.AddComponentParameter(355, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddAttribute(356, "ChildContent", (RenderFragment)(label => label.AddContent(357, "Annuler")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds rows in this order: player search (unless ClubOnly), club search, and club hits (only
    /// outside club mode). After those comes exactly one of: the progress bar, the empty-result
    /// alert or the results block.
    /// </summary>
    private void BuildGridContent(RenderTreeBuilder grid)
    {
        if (!ClubOnly)
        {
            grid.OpenComponent<MudItem>(22);
            grid.AddComponentParameter(23, "xs", 12);
            grid.AddAttribute(24, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(25, "div");
                item.AddAttribute(26, "class", "zg-field-btn-row");
                item.OpenComponent<MudTextField<string>>(27);
                item.AddComponentParameter(28, "Label", "Nom du joueur (ou ID FIDE)");
                item.AddComponentParameter(29, "Placeholder", "ex. Dupont Marie  ou  1234567");
                item.AddComponentParameter(30, "Variant", Variant.Outlined);
                item.AddComponentParameter(31, "Margin", Margin.Dense);
                item.AddComponentParameter(32, "FullWidth", false);
                // Enter in this field runs Search through OnKeyDown; other keys are ignored.
                item.AddComponentParameter(33, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
                item.AddComponentParameter(34, "Style", "flex:1;");
                item.AddComponentParameter(35, "Value", _query);
                item.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _query = value));
                item.CloseComponent();
                item.OpenComponent<MudButton>(38);
                item.AddComponentParameter(39, "Variant", Variant.Filled);
                item.AddComponentParameter(40, "Color", Color.Primary);
                item.AddComponentParameter(41, "StartIcon", SearchIcon);
                item.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Search));
                // Disabled during any load, so a second request cannot start while another is
                // still writing _results or _clubResults.
                item.AddComponentParameter(43, "Disabled", _loading);
                item.AddAttribute(44, "ChildContent", (RenderFragment)(label => label.AddContent(45, "Rechercher")));
                item.CloseComponent();
                item.CloseElement();
            }));
            grid.CloseComponent();
        }

        grid.OpenComponent<MudItem>(46);
        grid.AddComponentParameter(47, "xs", 12);
        grid.AddAttribute(48, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenElement(49, "div");
            item.AddAttribute(50, "class", "zg-field-btn-row");
            item.OpenComponent<MudTextField<string>>(51);
            item.AddComponentParameter(52, "Label", "Nom du club FFE");
            item.AddComponentParameter(53, "Placeholder", "ex. Cavalier Noir Arras");
            item.AddComponentParameter(54, "Variant", Variant.Outlined);
            item.AddComponentParameter(55, "Margin", Margin.Dense);
            item.AddComponentParameter(56, "FullWidth", false);
            // Enter here runs SearchClubs through OnClubKeyDown.
            item.AddComponentParameter(57, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnClubKeyDown));
            item.AddComponentParameter(58, "Style", "flex:1;");
            item.AddComponentParameter(59, "Value", _clubSearch);
            item.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _clubSearch = value));
            item.CloseComponent();
            item.OpenComponent<MudButton>(62);
            item.AddComponentParameter(63, "Variant", Variant.Outlined);
            item.AddComponentParameter(64, "Color", Color.Primary);
            item.AddComponentParameter(65, "StartIcon", GroupsIcon);
            item.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SearchClubs));
            item.AddComponentParameter(67, "Disabled", _loading);
            item.AddAttribute(68, "ChildContent", (RenderFragment)(label => label.AddContent(69, "Rechercher un club")));
            item.CloseComponent();
            item.CloseElement();
        }));
        grid.CloseComponent();

        // Once a club is loaded the hit list is hidden. BackToSearch empties it, so it does not
        // come back until the next club search.
        if (_clubResults.Count > 0 && !_clubMode)
        {
            grid.OpenComponent<MudItem>(70);
            grid.AddComponentParameter(71, "xs", 12);
            grid.AddAttribute(72, "ChildContent", (RenderFragment)BuildClubResults);
            grid.CloseComponent();
        }

        // Loading takes precedence. A club load that returns nobody also reaches the alert branch,
        // because LoadClub sets _searched too; the alert still quotes _lastQuery.
        if (_loading)
        {
            grid.OpenComponent<MudItem>(110);
            grid.AddComponentParameter(111, "xs", 12);
            grid.AddAttribute(112, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudProgressLinear>(113);
                item.AddComponentParameter(114, "Indeterminate", true);
                item.AddComponentParameter(115, "Color", Color.Primary);
                item.CloseComponent();
                item.OpenComponent<MudText>(117);
                item.AddComponentParameter(118, "Typo", Typo.caption);
                item.AddComponentParameter(119, "Color", Color.Secondary);
                item.AddComponentParameter(120, "Class", "mt-1");
                item.AddAttribute(121, "ChildContent", (RenderFragment)(text => text.AddContent(122, _loadingMessage)));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }
        else if (_searched && _results.Count == 0)
        {
            grid.OpenComponent<MudItem>(123);
            grid.AddComponentParameter(124, "xs", 12);
            grid.AddAttribute(125, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudAlert>(126);
                item.AddComponentParameter(127, "Severity", Severity.Info);
                item.AddComponentParameter(128, "Dense", true);
                item.AddAttribute(129, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.AddContent(130, "Aucun joueur trouve pour « ");
                    alert.AddContent(131, _lastQuery);
                    alert.AddContent(132, " ».");
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }
        else if (_results.Count > 0)
        {
            grid.OpenComponent<MudItem>(133);
            grid.AddComponentParameter(134, "xs", 12);
            grid.AddAttribute(135, "ChildContent", (RenderFragment)BuildPlayerResults);
            grid.CloseComponent();
        }
    }

    /// <summary>
    /// Writes a count caption and a table with one row per club hit. Each Charger button passes
    /// that club's ClubRef and Name to LoadClub.
    /// </summary>
    private void BuildClubResults(RenderTreeBuilder item)
    {
        item.OpenComponent<MudText>(73);
        item.AddComponentParameter(74, "Typo", Typo.caption);
        item.AddComponentParameter(75, "Color", Color.Secondary);
        item.AddComponentParameter(76, "Class", "mb-1");
        item.AddAttribute(77, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(78, _clubResults.Count);
            text.AddContent(79, " club(s) trouve(s) — cliquez pour charger les joueurs");
        }));
        item.CloseComponent();
        item.OpenComponent<MudSimpleTable>(81);
        item.AddComponentParameter(82, "Dense", true);
        item.AddComponentParameter(83, "Bordered", true);
        item.AddComponentParameter(84, "Hover", true);
        item.AddComponentParameter(85, "Style", "font-size:0.85rem;");
        item.AddAttribute(86, "ChildContent", (RenderFragment)(table =>
        {
            table.AddMarkupContent(87, "<thead><tr><th>Club</th><th style=\"width:120px\">Ville</th><th style=\"width:80px;text-align:right\">Licencies</th><th style=\"width:100px\"></th></tr></thead>");
            table.OpenElement(88, "tbody");
            // Each iteration gets its own c, so each button's lambda loads the club of its own
            // row.
            foreach (var c in _clubResults)
            {
                table.OpenElement(89, "tr");
                table.OpenElement(90, "td");
                table.OpenElement(91, "strong");
                table.AddContent(92, c.Name);
                table.CloseElement();
                table.CloseElement();
                table.OpenElement(94, "td");
                // A missing city or member count is shown as "-".
                table.AddContent(95, c.City ?? "-");
                table.CloseElement();
                table.OpenElement(97, "td");
                table.AddAttribute(98, "style", "text-align:right;");
                table.AddContent(99, c.MemberCount?.ToString() ?? "-");
                table.CloseElement();
                table.OpenElement(101, "td");
                table.OpenComponent<MudButton>(102);
                table.AddComponentParameter(103, "Variant", Variant.Filled);
                table.AddComponentParameter(104, "Color", Color.Primary);
                table.AddComponentParameter(105, "Size", Size.Small);
                table.AddComponentParameter(106, "StartIcon", DownloadIcon);
                table.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadClub(c.ClubRef, c.Name)));
                table.AddAttribute(108, "ChildContent", (RenderFragment)(label => label.AddContent(109, "Charger")));
                table.CloseComponent();
                table.CloseElement();
                table.CloseElement();
            }
            table.CloseElement();
        }));
        item.CloseComponent();
    }

    /// <summary>
    /// In club mode this writes a header with the club name, the enrichment checkbox and the Retour
    /// and import buttons, plus the enrichment panel while it runs. Otherwise it writes a plain
    /// count caption. Both modes then get the table and, when needed, the pager.
    /// </summary>
    private void BuildPlayerResults(RenderTreeBuilder item)
    {
        if (_clubMode)
        {
            item.OpenElement(136, "div");
            item.AddAttribute(137, "style", "display:flex;justify-content:space-between;align-items:center;margin-bottom:8px;flex-wrap:wrap;gap:8px;");
            item.OpenComponent<MudText>(138);
            item.AddComponentParameter(139, "Typo", Typo.caption);
            item.AddComponentParameter(140, "Color", Color.Secondary);
            item.AddAttribute(141, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenComponent<MudIcon>(142);
                text.AddComponentParameter(143, "Icon", GroupsIcon);
                text.AddComponentParameter(144, "Size", Size.Small);
                text.AddComponentParameter(145, "Style", "vertical-align:middle;");
                text.CloseComponent();
                text.AddContent(146, " ");
                text.AddContent(147, _results.Count);
                text.AddContent(148, " joueur(s) du club « ");
                text.AddContent(149, _clubName);
                text.AddContent(150, " »");
            }));
            item.CloseComponent();
            item.OpenElement(152, "div");
            item.AddAttribute(153, "style", "display:flex;gap:12px;align-items:center;");
            item.OpenComponent<MudTooltip>(154);
            // The tooltip describes the filter ImportSelected applies: only players whose Elo is
            // of type F, and who have no FideId yet, are looked up.
            item.AddComponentParameter(155, "Text", "Requete la FIDE pour chaque joueur ayant un Elo FIDE (colonne F) afin de recuperer son FideId, ses Elos FIDE et son titre. Les joueurs avec un Elo seulement national (N/E) sont ignores : ils n'ont pas de fiche FIDE.");
            item.AddAttribute(156, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudCheckBox<bool>>(157);
                tooltip.AddComponentParameter(158, "Size", Size.Small);
                tooltip.AddComponentParameter(159, "Color", Color.Info);
                tooltip.AddComponentParameter(160, "Label", "Enrichir FIDE (joueurs avec Elo FIDE uniquement)");
                tooltip.AddComponentParameter(161, "Value", _enrichFide);
                tooltip.AddComponentParameter(162, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _enrichFide = value));
                tooltip.CloseComponent();
            }));
            item.CloseComponent();
            // Retour is left out in club-only mode, since there is no search to go back to. It is
            // disabled while enrichment runs.
            if (!ClubOnly)
            {
                item.OpenComponent<MudButton>(163);
                item.AddComponentParameter(164, "Variant", Variant.Text);
                item.AddComponentParameter(165, "Size", Size.Small);
                item.AddComponentParameter(166, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToSearch));
                item.AddComponentParameter(167, "StartIcon", ArrowBackIcon);
                item.AddComponentParameter(168, "Disabled", _enriching);
                item.AddAttribute(169, "ChildContent", (RenderFragment)(label => label.AddContent(170, "Retour")));
                item.CloseComponent();
            }
            item.OpenComponent<MudButton>(171);
            item.AddComponentParameter(172, "Variant", Variant.Filled);
            item.AddComponentParameter(173, "Color", Color.Primary);
            item.AddComponentParameter(174, "Size", Size.Small);
            item.AddComponentParameter(175, "StartIcon", DownloadIcon);
            item.AddComponentParameter(176, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportSelected));
            // Disabled during enrichment so a second import cannot start, and disabled when
            // nothing is ticked.
            item.AddComponentParameter(177, "Disabled", _enriching || SelectedCount == 0);
            item.AddAttribute(178, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(179, "Importer la selection (");
                label.AddContent(180, SelectedCount);
                label.AddContent(181, ")");
            }));
            item.CloseComponent();
            item.CloseElement();
            item.CloseElement();

            // The progress panel appears only while the enrichment loop runs. Its Annuler button
            // calls CancelEnrichment, not Cancel, so the dialog stays open.
            if (_enriching)
            {
                item.OpenComponent<MudPaper>(182);
                item.AddComponentParameter(183, "Class", "pa-3 mb-2");
                item.AddComponentParameter(184, "Elevation", 0);
                item.AddComponentParameter(185, "Style", "background:var(--mud-palette-info-lighten);");
                item.AddAttribute(186, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenElement(187, "div");
                    paper.AddAttribute(188, "style", "display:flex;justify-content:space-between;align-items:center;margin-bottom:6px;");
                    paper.OpenComponent<MudText>(189);
                    paper.AddComponentParameter(190, "Typo", Typo.body2);
                    paper.AddAttribute(191, "ChildContent", (RenderFragment)(text =>
                    {
                        text.OpenComponent<MudIcon>(192);
                        text.AddComponentParameter(193, "Icon", CloudDownloadIcon);
                        text.AddComponentParameter(194, "Size", Size.Small);
                        text.AddComponentParameter(195, "Style", "vertical-align:middle;");
                        text.CloseComponent();
                        text.AddContent(196, " Enrichissement FIDE en cours : ");
                        text.AddContent(197, _enrichDone);
                        text.AddContent(198, " / ");
                        text.AddContent(199, _enrichTotal);
                        text.AddContent(200, " (");
                        text.AddContent(201, _enrichMatched);
                        text.AddContent(202, " FideId trouves)");
                    }));
                    paper.CloseComponent();
                    paper.OpenComponent<MudButton>(204);
                    paper.AddComponentParameter(205, "Size", Size.Small);
                    paper.AddComponentParameter(206, "Variant", Variant.Text);
                    paper.AddComponentParameter(207, "Color", Color.Error);
                    paper.AddComponentParameter(208, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEnrichment));
                    paper.AddComponentParameter(209, "StartIcon", CancelIcon);
                    paper.AddAttribute(210, "ChildContent", (RenderFragment)(label => label.AddContent(211, "Annuler")));
                    paper.CloseComponent();
                    paper.CloseElement();
                    paper.OpenComponent<MudProgressLinear>(213);
                    paper.AddComponentParameter(214, "Color", Color.Info);
                    paper.AddComponentParameter(215, "Indeterminate", false);
                    // Progress as a percentage. For example, 3 done out of 12 gives 25. The check
                    // on _enrichTotal avoids dividing by zero.
                    paper.AddComponentParameter(216, "Value", _enrichTotal > 0 ? (double)_enrichDone / _enrichTotal * 100d : 0d);
                    paper.CloseComponent();
                }));
                item.CloseComponent();
            }
        }
        else
        {
            item.OpenComponent<MudText>(217);
            item.AddComponentParameter(218, "Typo", Typo.caption);
            item.AddComponentParameter(219, "Color", Color.Secondary);
            item.AddComponentParameter(220, "Class", "mb-1");
            item.AddAttribute(221, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(222, _results.Count);
                text.AddContent(223, " resultat(s) — cliquez sur une ligne pour selectionner le joueur");
            }));
            item.CloseComponent();
        }

        item.OpenComponent<MudSimpleTable>(224);
        item.AddComponentParameter(225, "Dense", true);
        item.AddComponentParameter(226, "Bordered", true);
        item.AddComponentParameter(227, "Hover", true);
        item.AddComponentParameter(228, "Style", "font-size:0.85rem;");
        item.AddAttribute(229, "ChildContent", (RenderFragment)BuildPlayerTable);
        item.CloseComponent();

        // The range text uses Math.Min for the last page. For example, 120 results show 51 to 100
        // on page 2 and 101 to 120 on page 3.
        if (PageCount > 1)
        {
            item.OpenElement(332, "div");
            item.AddAttribute(333, "style", "display:flex;justify-content:space-between;align-items:center;margin-top:10px;flex-wrap:wrap;gap:8px;");
            item.OpenComponent<MudText>(334);
            item.AddComponentParameter(335, "Typo", Typo.caption);
            item.AddComponentParameter(336, "Color", Color.Secondary);
            item.AddAttribute(337, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(338, "Affichage ");
                text.AddContent(339, (_clubPage - 1) * PageSize + 1);
                text.AddContent(340, "–");
                text.AddContent(341, Math.Min(_clubPage * PageSize, _results.Count));
                text.AddContent(342, " sur ");
                text.AddContent(343, _results.Count);
            }));
            item.CloseComponent();
            item.OpenComponent<MudPagination>(345);
            item.AddComponentParameter(346, "Count", PageCount);
            item.AddComponentParameter(347, "Color", Color.Primary);
            item.AddComponentParameter(348, "Rectangular", true);
            item.AddComponentParameter(349, "Size", Size.Small);
            item.AddComponentParameter(350, "Selected", _clubPage);
            // Writing _clubPage triggers a re-render, and PagedResults then yields the new page.
            item.AddComponentParameter(351, "SelectedChanged", EventCallback.Factory.Create<int>(this, value => _clubPage = value));
            item.CloseComponent();
            item.CloseElement();
        }
    }

    /// <summary>
    /// The header depends on the mode: a select-all checkbox column in club mode, and a Source
    /// column outside it. Body rows are only those of the current page.
    /// </summary>
    private void BuildPlayerTable(RenderTreeBuilder table)
    {
        table.OpenElement(230, "thead");
        table.OpenElement(231, "tr");
        if (_clubMode)
        {
            table.OpenElement(232, "th");
            table.AddAttribute(233, "style", "width:40px;text-align:center");
            table.OpenComponent<MudCheckBox<bool>>(234);
            table.AddComponentParameter(235, "Value", _allSelected);
            // ToggleSelectAll selects or clears every row in _results, including rows on other
            // pages.
            table.AddComponentParameter(236, "ValueChanged", EventCallback.Factory.Create<bool>(this, ToggleSelectAll));
            table.AddComponentParameter(237, "Size", Size.Small);
            table.AddComponentParameter(238, "Dense", true);
            table.CloseComponent();
            table.CloseElement();
        }
        table.AddMarkupContent(239, "<th>Nom</th>");
        table.AddMarkupContent(240, "<th style=\"width:75px\">NrFFE</th>");
        table.AddMarkupContent(241, "<th style=\"width:85px\">ID FIDE</th>");
        table.AddMarkupContent(242, "<th style=\"width:50px;text-align:center\">Fed.</th>");
        table.AddMarkupContent(243, "<th style=\"width:45px;text-align:center\">Titre</th>");
        table.AddMarkupContent(244, "<th style=\"width:65px;text-align:right\">Elo FIDE</th>");
        table.AddMarkupContent(245, "<th style=\"width:65px;text-align:right\">Rapide</th>");
        table.AddMarkupContent(246, "<th style=\"width:65px;text-align:right\">Elo Nat.</th>");
        table.AddMarkupContent(247, "<th style=\"width:50px;text-align:center\">Ne(e)</th>");
        table.AddMarkupContent(248, "<th>Club</th>");
        if (!_clubMode)
        {
            table.AddMarkupContent(249, "<th style=\"width:75px;text-align:center\">Source</th>");
        }
        table.CloseElement();
        table.CloseElement();

        table.OpenElement(251, "tbody");
        foreach (var player in PagedResults)
        {
            table.OpenElement(252, "tr");
            table.AddAttribute(253, "style", "cursor:pointer;");
            // Every row carries this handler, but OnRowClick returns at once in club mode, so only
            // search results close the dialog.
            table.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowClick(player)));
            if (_clubMode)
            {
                table.OpenElement(255, "td");
                table.AddAttribute(256, "style", "text-align:center");
                // Stops the click on the checkbox cell from bubbling up to the row's handler.
                table.AddEventStopPropagationAttribute(257, "onclick", true);
                table.OpenComponent<MudCheckBox<bool>>(258);
                table.AddComponentParameter(259, "Value", GetSelected(player));
                table.AddComponentParameter(260, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => SetSelected(player, v)));
                table.AddComponentParameter(261, "Size", Size.Small);
                table.AddComponentParameter(262, "Dense", true);
                table.CloseComponent();
                table.CloseElement();
            }
            table.OpenElement(263, "td");
            table.OpenElement(264, "strong");
            // The name is formatted by the domain's Player.FormatName from the separate last-name
            // and first-name fields.
            table.AddContent(265, Player.FormatName(player.LastName, player.FirstName));
            table.CloseElement();
            table.CloseElement();
            table.OpenElement(267, "td");
            table.AddContent(268, player.FfeId ?? "-");
            table.CloseElement();
            table.OpenElement(270, "td");
            table.AddContent(271, player.FideId ?? "-");
            table.CloseElement();
            table.OpenElement(273, "td");
            table.AddAttribute(274, "style", "text-align:center;");
            if (!string.IsNullOrEmpty(player.Federation))
            {
                table.OpenComponent<FlagCell>(275);
                table.AddComponentParameter(276, "Federation", player.Federation);
                table.CloseComponent();
            }
            else
            {
                table.AddContent(277, "-");
            }
            table.CloseElement();
            table.OpenElement(279, "td");
            table.AddAttribute(280, "style", "text-align:center;color:var(--mud-palette-primary);");
            table.OpenElement(281, "strong");
            table.AddContent(282, player.Title ?? "");
            table.CloseElement();
            table.CloseElement();
            table.OpenElement(284, "td");
            table.AddAttribute(285, "style", "text-align:right;");
            // FormatElo shows "-" for a null, zero or negative rating.
            table.AddContent(286, FormatElo(player.EloStandard));
            table.CloseElement();
            table.OpenElement(288, "td");
            table.AddAttribute(289, "style", "text-align:right;");
            table.AddContent(290, FormatElo(player.EloRapid));
            table.CloseElement();
            table.OpenElement(292, "td");
            table.AddAttribute(293, "style", "text-align:right;");
            table.AddContent(294, FormatElo(player.NationalRating));
            table.CloseElement();
            table.OpenElement(296, "td");
            table.AddAttribute(297, "style", "text-align:center;");
            table.AddContent(298, player.BirthYear?.ToString() ?? "-");
            table.CloseElement();
            table.OpenElement(300, "td");
            // Stops the click on the club cell, including the club button, from bubbling up and
            // selecting the row, which would close the dialog.
            table.AddEventStopPropagationAttribute(301, "onclick", true);
            // The club name becomes a button only for search results that carry a ClubRef. The
            // button opens that player's club through LoadClubFromPlayer.
            if (!_clubMode && !string.IsNullOrEmpty(player.ClubRef))
            {
                table.OpenComponent<MudButton>(302);
                table.AddComponentParameter(303, "Variant", Variant.Text);
                table.AddComponentParameter(304, "Color", Color.Primary);
                table.AddComponentParameter(305, "Size", Size.Small);
                table.AddComponentParameter(306, "StartIcon", GroupsIcon);
                table.AddComponentParameter(307, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadClubFromPlayer(player)));
                table.AddComponentParameter(308, "Style", "text-transform:none;font-size:inherit;padding:0;min-width:0;");
                table.AddAttribute(309, "ChildContent", (RenderFragment)(label => label.AddContent(310, player.Club ?? "-")));
                table.CloseComponent();
            }
            else
            {
                table.AddContent(311, player.Club ?? "-");
            }
            table.CloseElement();
            if (!_clubMode)
            {
                table.OpenElement(312, "td");
                table.AddAttribute(313, "style", "text-align:center;");
                // Known Source values get a coloured chip. Any other value leaves the cell empty.
                switch (player.Source)
                {
                    case "FFE+FIDE":
                        table.OpenComponent<MudChip<string>>(314);
                        table.AddComponentParameter(315, "Size", Size.Small);
                        table.AddComponentParameter(316, "Color", Color.Success);
                        table.AddComponentParameter(317, "Variant", Variant.Filled);
                        table.AddAttribute(318, "ChildContent", (RenderFragment)(chip => chip.AddContent(319, "FFE+FIDE")));
                        table.CloseComponent();
                        break;
                    case "FFE":
                        table.OpenComponent<MudChip<string>>(320);
                        table.AddComponentParameter(321, "Size", Size.Small);
                        table.AddComponentParameter(322, "Color", Color.Primary);
                        table.AddComponentParameter(323, "Variant", Variant.Outlined);
                        table.AddAttribute(324, "ChildContent", (RenderFragment)(chip => chip.AddContent(325, "FFE")));
                        table.CloseComponent();
                        break;
                    case "FIDE":
                        table.OpenComponent<MudChip<string>>(326);
                        table.AddComponentParameter(327, "Size", Size.Small);
                        table.AddComponentParameter(328, "Color", Color.Secondary);
                        table.AddComponentParameter(329, "Variant", Variant.Outlined);
                        table.AddAttribute(330, "ChildContent", (RenderFragment)(chip => chip.AddContent(331, "FIDE")));
                        table.CloseComponent();
                        break;
                }
                table.CloseElement();
            }
            table.CloseElement();
        }
        table.CloseElement();
    }

    /// <summary>
    /// Runs the search only when a non-blank InitialQuery was passed in. Search calls
    /// StateHasChanged itself, so the progress bar shows during the first render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!string.IsNullOrWhiteSpace(InitialQuery))
        {
            _query = InitialQuery;
            await Search();
        }
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await Search();
    }

    private async Task OnClubKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await SearchClubs();
    }

    /// <summary>
    /// Trims the input and warns when it is empty. It then clears old hits and renders the progress
    /// message before awaiting the service. Errors become an error snackbar, and finally always
    /// clears _loading, shows the fallback notice and re-renders. It never touches _results or
    /// _clubMode.
    /// </summary>
    private async Task SearchClubs()
    {
        var q = _clubSearch.Trim();
        if (string.IsNullOrEmpty(q))
        {
            Snackbar.Add("Veuillez saisir un nom de club.", Severity.Warning);
            return;
        }

        _loading = true;
        _clubResults = [];
        _loadingMessage = $"Recherche de clubs « {q} »...";
        StateHasChanged();

        try
        {
            _clubResults = await FfeService.SearchClubsAsync(q);
            if (_clubResults.Count == 0)
                Snackbar.Add($"Aucun club trouve pour « {q} ».", Severity.Info);
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Erreur : {ex.Message}", Severity.Error);
        }
        finally
        {
            _loading = false;
            Helpers.FfeApiFallbackNotice.Show(Snackbar, FallbackNotifier);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Returns silently on blank input, unlike SearchClubs. Otherwise it resets the page, results
    /// and club mode before calling the service. On an exception _results stays empty while
    /// _searched becomes true, so the empty-result alert shows alongside the error snackbar.
    /// </summary>
    private async Task Search()
    {
        var query = _query.Trim();
        if (string.IsNullOrEmpty(query))
            return;

        _loading = true;
        _searched = false;
        _results = [];
        _clubPage = 1;
        _lastQuery = query;
        _clubMode = false;
        _loadingMessage = "Recherche en cours sur FFE et FIDE...";
        StateHasChanged();

        try
        {
            _results = await SearchService.SearchAsync(query);
            // Stored so BackToSearch can restore these results after a club view. A failed search
            // leaves the previous saved list unchanged.
            _savedSearchResults = _results;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Erreur lors de la recherche : {ex.Message}", Severity.Error);
        }
        finally
        {
            _loading = false;
            _searched = true;
            Helpers.FfeApiFallbackNotice.Show(Snackbar, FallbackNotifier);
            StateHasChanged();
        }
    }

    /// <summary>
    /// A null ClubRef becomes an empty string, which LoadClub rejects without doing anything.
    /// </summary>
    private Task LoadClubFromPlayer(UnifiedPlayerDto player) =>
        LoadClub(player.ClubRef ?? "", player.Club ?? "");

    /// <summary>
    /// Maps each FFE licensee to a UnifiedPlayerDto, sorts the list by rating and switches to club
    /// mode with nothing ticked. _clubMode and the selection change only after the list is built,
    /// so a service failure leaves the previous results and mode in place.
    /// </summary>
    private async Task LoadClub(string clubRef, string clubName)
    {
        if (string.IsNullOrWhiteSpace(clubRef))
            return;

        _loading = true;
        _clubName = clubName;
        _loadingMessage = "Chargement des joueurs du club...";
        StateHasChanged();

        try
        {
            var ffePlayers = await FfeService.GetPlayersByClubAsync(clubRef);
            _results = ffePlayers
                .Select(ffe =>
                {
                    var (lastName, firstName) = ParseFfeName(ffe.FullName);
                    // An Elo of type "F" becomes the standard rating, and any other positive Elo
                    // becomes the national rating. For example, 1650 of type "N" gives fide null
                    // and nat 1650. A rapid rating is kept only when it is of type F.
                    int? fide = ffe.EloType == "F" && ffe.Elo > 0 ? ffe.Elo : null;
                    int? nat = ffe.EloType != "F" && ffe.Elo > 0 ? ffe.Elo : null;
                    int? rapid = ffe.EloRapidType == "F" && ffe.EloRapid > 0 ? ffe.EloRapid : null;
                    // FfeCategoryParser.Parse turns the raw category string into a normalized
                    // category and a competition value, stored on the DTO.
                    var (normalizedCat, compet) = Zugzwang.Application.Helpers.FfeCategoryParser.Parse(ffe.Category);

                    // FFE data carries no FideId, title or birth year here. Federation is fixed to
                    // "FRA", and a missing club name or reference falls back to the arguments.
                    return new UnifiedPlayerDto(
                        FideId: null, FfeId: ffe.FfeId,
                        LastName: lastName, FirstName: firstName,
                        Federation: "FRA", Title: null,
                        EloStandard: fide, EloRapid: rapid, NationalRating: nat,
                        BirthYear: null, Club: ffe.Club ?? clubName,
                        Source: "FFE", ClubRef: ffe.ClubRef ?? clubRef,
                        LicenceType: ffe.LicenceType, Category: normalizedCat, Competition: compet);
                })
                .OrderByDescending(p => p.EloStandard ?? p.NationalRating ?? 0)
                .ToList();

            _clubPage = 1;
            // Because Club falls back to clubName, this replaces the name only when the service
            // supplied a non-empty one.
            var resolvedClub = _results.FirstOrDefault(r => !string.IsNullOrEmpty(r.Club))?.Club;
            if (!string.IsNullOrEmpty(resolvedClub)) _clubName = resolvedClub;

            if (_results.Count == 0)
                Snackbar.Add($"Aucun joueur trouve pour le club n° {clubRef}.", Severity.Warning);
            else
                Snackbar.Add($"{_results.Count} joueur(s) charges depuis « {_clubName} ».", Severity.Success);

            _clubMode = true;
            _selectedKeys = [];
            // A fresh club starts with nothing ticked, and the header checkbox is cleared to
            // match.
            _allSelected = false;
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Erreur : {ex.Message}", Severity.Error);
        }
        finally
        {
            _loading = false;
            // Set even for an empty club, so the empty-result alert can appear.
            _searched = true;
            Helpers.FfeApiFallbackNotice.Show(Snackbar, FallbackNotifier);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Restores the saved search list and clears the club hits. The old selection keys are left in
    /// place, but they are read only in club mode, and the next LoadClub resets them.
    /// </summary>
    private void BackToSearch()
    {
        _clubMode = false;
        _results = _savedSearchResults;
        _clubPage = 1;
        _clubResults = [];
        StateHasChanged();
    }

    /// <summary>
    /// Closes the dialog with the single player as its data. In club mode rows are selected with
    /// checkboxes instead, so the click is ignored.
    /// </summary>
    private void OnRowClick(UnifiedPlayerDto player)
    {
        if (_clubMode) return;
        MudDialog.Close(DialogResult.Ok(player));
    }

    /// <summary>
    /// Collects the ticked players and, if enrichment is on, tries to enrich them. When
    /// TournamentName is set it waits for confirmation, then closes with the list.
    /// </summary>
    private async Task ImportSelected()
    {
        // Selection is read across every page of _results, not only the rows shown.
        var selectedPlayers = _results.Where(p => _selectedKeys.Contains(SelectionKey(p))).ToList();
        if (selectedPlayers.Count == 0) return;

        if (_enrichFide)
        {
            // Only players with no FideId and a positive standard rating are looked up. In club
            // mode that is the rating LoadClub took from an Elo of type F.
            var toEnrich = selectedPlayers
                .Where(p => string.IsNullOrWhiteSpace(p.FideId)
                            && (p.EloStandard is > 0))
                .ToList();
            if (toEnrich.Count > 0)
            {
                _enriching = true;
                _enrichTotal = toEnrich.Count;
                _enrichDone = 0;
                _enrichMatched = 0;
                _enrichCts = new CancellationTokenSource();
                StateHasChanged();
                try
                {
                    // Lookups run one at a time, with a re-render after each so the counter and
                    // bar move. Cancellation is checked between players, and the token also
                    // reaches the in-flight request. Players enriched before a cancel keep their
                    // data.
                    for (int i = 0; i < toEnrich.Count; i++)
                    {
                        if (_enrichCts.IsCancellationRequested) break;
                        var enriched = await TryEnrichFromFide(toEnrich[i], _enrichCts.Token);
                        if (enriched is not null)
                        {
                            // toEnrich holds the same objects as selectedPlayers, so the index is
                            // found and that entry is swapped for the enriched copy. _results
                            // itself is not updated, so the table keeps showing the unenriched
                            // rows.
                            var idx = selectedPlayers.IndexOf(toEnrich[i]);
                            if (idx >= 0)
                            {
                                selectedPlayers[idx] = enriched;
                                _enrichMatched++;
                            }
                        }
                        _enrichDone = i + 1;
                        StateHasChanged();
                    }
                }
                catch (OperationCanceledException) { }
                finally
                {
                    _enriching = false;
                    // Disposed and cleared so a late Annuler click has nothing left to cancel.
                    _enrichCts?.Dispose();
                    _enrichCts = null;
                    Helpers.FfeApiFallbackNotice.Show(Snackbar, FallbackNotifier);
                    StateHasChanged();
                }
                // Reported even after a cancel. The denominator is the full number of players to
                // enrich, not the number processed.
                Snackbar.Add(
                    $"Enrichissement FIDE : {_enrichMatched} / {toEnrich.Count} joueur(s) matches.",
                    _enrichMatched > 0 ? Severity.Success : Severity.Info);
            }
        }

        // If the confirmation is refused, ImportSelected returns with the dialog open and the
        // selection intact. A later import enriches again from the unchanged _results.
        if (!string.IsNullOrWhiteSpace(TournamentName))
        {
            var confirmParams = new DialogParameters<BulkRegistrationConfirmDialog>
            {
                { x => x.Players, selectedPlayers },
                { x => x.TournamentName, TournamentName },
                { x => x.ClubName, _clubName },
                { x => x.CurrentCount, CurrentRegistrationCount }
            };
            var confirmOptions = new DialogOptions
            {
                MaxWidth = MaxWidth.Large,
                FullWidth = true,
                CloseOnEscapeKey = true
            };
            var confirmDialog = await DialogService.ShowAsync<BulkRegistrationConfirmDialog>(
                "Confirmer l'inscription", confirmParams, confirmOptions);
            var confirmResult = await confirmDialog.Result;
            // Only a result whose Data is exactly true continues; a null result, a cancel or any
            // other data stops here.
            if (confirmResult is null || confirmResult.Canceled || confirmResult.Data is not true)
                return;
        }

        // Closes with a List<UnifiedPlayerDto>, while OnRowClick closes with a single DTO, so the
        // caller tells the two outcomes apart by the data's type.
        MudDialog.Close(DialogResult.Ok(selectedPlayers));
    }

    /// <summary>
    /// Only signals the token. The loop in ImportSelected notices it between players, or the
    /// pending lookup throws OperationCanceledException.
    /// </summary>
    private void CancelEnrichment() =>
        _enrichCts?.Cancel();

    /// <summary>
    /// Searches FIDE by "LastName FirstName" and keeps only candidates with federation FRA. No
    /// candidate gives null, exactly one is accepted without a rating check, and several go through
    /// PickByEloProximity. The match's positive ratings, non-blank title and birth year override
    /// the FFE values, and Source becomes "FFE+FIDE".
    /// </summary>
    private async Task<UnifiedPlayerDto?> TryEnrichFromFide(UnifiedPlayerDto ffePlayer, CancellationToken ct)
    {
        try
        {
            var query = $"{ffePlayer.LastName} {ffePlayer.FirstName}".Trim();
            if (string.IsNullOrWhiteSpace(query)) return null;

            var raw = await FideService.SearchByNameAsync(query, ct);
            var fraCandidates = raw
                .Where(c => string.Equals(c.Federation, "FRA", StringComparison.OrdinalIgnoreCase))
                .ToList();

            FidePlayerDto? best = fraCandidates.Count switch
            {
                0 => null,
                1 => fraCandidates[0],
                _ => PickByEloProximity(fraCandidates, ffePlayer)
            };

            if (best is null) return null;

            return ffePlayer with
            {
                FideId = best.FideId,
                EloStandard = best.EloStandard > 0 ? best.EloStandard : ffePlayer.EloStandard,
                EloRapid = best.EloRapid > 0 ? best.EloRapid : ffePlayer.EloRapid,
                Title = !string.IsNullOrWhiteSpace(best.Title) ? best.Title : ffePlayer.Title,
                BirthYear = best.BirthYear ?? ffePlayer.BirthYear,
                Source = "FFE+FIDE"
            };
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the loop in ImportSelected stops. Every other exception turns into null,
            // so one failed lookup does not stop the batch.
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The reference rating is the standard rating, falling back to the national one; a missing or
    /// non-positive reference gives null. For example, with a reference of 1800 and candidates at
    /// 1830, 1790 and 1900, the gaps are 30, 10 and 100, so 1790 wins. If every gap is above 50,
    /// the result is null. On equal gaps the earlier candidate wins.
    /// </summary>
    private static FidePlayerDto? PickByEloProximity(List<FidePlayerDto> candidates, UnifiedPlayerDto ffePlayer)
    {
        var ffeElo = ffePlayer.EloStandard ?? ffePlayer.NationalRating;
        if (!ffeElo.HasValue || ffeElo.Value <= 0) return null;

        return candidates
            .Where(c => c.EloStandard.HasValue && c.EloStandard.Value > 0)
            .Select(c => (player: c, diff: Math.Abs(c.EloStandard!.Value - ffeElo.Value)))
            .Where(x => x.diff <= MaxEloGap)
            .OrderBy(x => x.diff)
            .Select(x => x.player)
            .FirstOrDefault();
    }

    private bool GetSelected(UnifiedPlayerDto player) =>
        _selectedKeys.Contains(SelectionKey(player));

    /// <summary>
    /// Adds or removes this row's key, then recomputes _allSelected over all of _results so the
    /// header checkbox reflects every page.
    /// </summary>
    private void SetSelected(UnifiedPlayerDto player, bool value)
    {
        var key = SelectionKey(player);
        if (value) _selectedKeys.Add(key);
        else _selectedKeys.Remove(key);
        _allSelected = _results.All(p => _selectedKeys.Contains(SelectionKey(p)));
    }

    /// <summary>
    /// Checking the header builds a fresh set from every row's key, and unchecking empties the set.
    /// </summary>
    private void ToggleSelectAll(bool value)
    {
        _allSelected = value;
        if (value)
            _selectedKeys = new HashSet<string>(_results.Select(SelectionKey));
        else
            _selectedKeys.Clear();
    }

    private void Cancel()
    {
        MudDialog.Cancel();
    }

    /// <summary>
    /// Example: 0 and null both show "-", while 1523 shows "1523".
    /// </summary>
    private static string FormatElo(int? elo) =>
        elo is > 0 ? elo.ToString()! : "-";

    /// <summary>
    /// Splits at the first space only. For example, "DUPONT Marie Claire" gives ("DUPONT", "Marie
    /// Claire"), and a single word gives an empty first name.
    /// </summary>
    private static (string lastName, string firstName) ParseFfeName(string fullName)
    {
        var parts = fullName.Trim().Split(' ', 2);
        return (parts[0], parts.Length > 1 ? parts[1] : "");
    }
}
