/*
 * Imports a FIDE TRF16 tournament file through a MudBlazor dialog whose markup is built by hand in
 * BuildRenderTree, in two stages. Picking a file reads it into a byte buffer and asks
 * TrfImport.PreviewAsync for a summary. While no summary exists, the content area shows the drop
 * zone, a progress bar and any error. Once it exists, the dialog shows the summary, a cadence
 * selector and the import buttons. Confirm replays the same buffered bytes into ImportAsync with
 * the chosen cadence and the current user id, then closes the dialog with the new tournament id.
 * The private fields hold all state shared between the event handlers and the render methods.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Enums;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Dialogue d'import d'un tournoi FIDE TRF16. Choix du fichier .trf, apercu des
/// entetes, puis fermeture avec l'identifiant du nouveau tournoi.
/// </summary>
public class TrfImportDialog : ComponentBase
{
    /// <summary>
    /// Inline SVG markup strings, without an outer svg element, passed as the Icon parameter of
    /// MudIcon or MudListItem, or the StartIcon of MudButton.
    /// </summary>
    private const string TitleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16h6v-6h4l-7-7-7 7h4zm-4 2h14v2H5z\"/>";
    private const string FileIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm4 18H6V4h7v5h5v11zM8 15.01l1.41 1.41L11 14.84V19h2v-4.16l1.59 1.59L16 15.01 12.01 11z\"/>";
    private const string CityIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C8.13 2 5 5.13 5 9c0 5.25 7 13 7 13s7-7.75 7-13c0-3.87-3.13-7-7-7zm0 9.5c-1.38 0-2.5-1.12-2.5-2.5s1.12-2.5 2.5-2.5 2.5 1.12 2.5 2.5-1.12 2.5-2.5 2.5z\"/>";
    private const string ArbiterIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\" x=\"0\"/></g><g><g><rect height=\"20\" transform=\"matrix(0.7075 -0.7067 0.7067 0.7075 -5.6854 13.7194)\" width=\"4\" x=\"11.73\" y=\"3.73\"/><rect height=\"8\" transform=\"matrix(0.707 -0.7072 0.7072 0.707 0.3157 11.246)\" width=\"4\" x=\"11.73\" y=\"1.24\"/><rect height=\"8\" transform=\"matrix(0.7071 -0.7071 0.7071 0.7071 -8.1722 7.7256)\" width=\"4\" x=\"3.24\" y=\"9.73\"/><rect height=\"2\" width=\"12\" x=\"1\" y=\"21\"/></g></g>";
    private const string PlayersIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>";
    private const string RoundsIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M19,5h-2V3H7v2H5C3.9,5,3,5.9,3,7v1c0,2.55,1.92,4.63,4.39,4.94c0.63,1.5,1.98,2.63,3.61,2.96V19H7v2h10v-2h-4v-3.1 c1.63-0.33,2.98-1.46,3.61-2.96C19.08,12.63,21,10.55,21,8V7C21,5.9,20.1,5,19,5z M5,8V7h2v3.82C5.84,10.4,5,9.3,5,8z M19,8 c0,1.3-0.84,2.4-2,2.82V7h2V8z\"/>";
    private const string ImportIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M5 18h14v2H5v-2zm4.6-2.7L5 10.7l2-1.9 2.6 2.6L17 4l2 2-9.4 9.3z\"/>";

    /// <summary>
    /// Cascaded by the dialog host and set before the first render, hence the null! initializer. It
    /// is used both to close with the imported id and to cancel.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// AuthZ is only used at confirmation to get the user id passed to ImportAsync. TrfImport
    /// serves both the preview and the actual import.
    /// </summary>
    [Inject] private ITournamentAuthorizationService AuthZ { get; set; } = null!;
    [Inject] private ITrfImportService TrfImport { get; set; } = null!;

    /// <summary>
    /// Null means the dialog is in the file-selection stage. A non-null value switches the content
    /// to the summary and adds the "Changer de fichier" and "Importer" buttons.
    /// </summary>
    private TrfImportPreview? _preview;
    /// <summary>
    /// Preselected from the preview's DetectedType, editable through the select, then sent to
    /// ImportAsync as overrideType.
    /// </summary>
    private TournamentType _selectedType;
    /// <summary>
    /// Whole file kept in memory so that preview and import each read from their own fresh
    /// MemoryStream. While it is null, Confirm returns without doing anything.
    /// </summary>
    private byte[]? _fileBytes;
    /// <summary>
    /// True only while OnFileChanged reads and previews the file; it shows the indeterminate
    /// progress bar.
    /// </summary>
    private bool _parsing;
    /// <summary>
    /// True while Confirm runs; it disables every action button and shows the spinner inside
    /// "Importer".
    /// </summary>
    private bool _importing;
    /// <summary>
    /// Shared by both stages: read or preview failures appear under the drop zone, import failures
    /// appear under the cadence select.
    /// </summary>
    private string? _errorMessage;

    /// <summary>
    /// The dialog's three slots are filled by instance methods, so each re-render reads the current
    /// field values. Sequence numbers restart at 0 inside each fragment's own builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "TitleContent", new RenderFragment(RenderTitle));
        builder.AddComponentParameter(2, "DialogContent", new RenderFragment(RenderContent));
        builder.AddComponentParameter(3, "DialogActions", new RenderFragment(RenderActions));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a plain string as a RenderFragment so it can be passed to the ChildContent parameters
    /// below.
    /// </summary>
    private static RenderFragment Text(string text) => b => b.AddContent(0, text);

    private void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display:flex;align-items:center;gap:8px;");
        b.OpenComponent<MudIcon>(2);
        b.AddComponentParameter(3, "Icon", TitleIcon);
        b.AddComponentParameter(4, "Color", Color.Primary);
        b.CloseComponent();
        b.OpenComponent<MudText>(5);
        b.AddComponentParameter(6, "Typo", Typo.h6);
        b.AddComponentParameter(7, "ChildContent", Text("Importer un tournoi (TRF16)"));
        b.CloseComponent();
        b.CloseElement();
    }

    /// <summary>
    /// Chooses between the two stages from _preview alone. The explanatory text at the top is
    /// rendered in both stages.
    /// </summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.body2);
        b.AddComponentParameter(2, "Color", Color.Secondary);
        b.AddComponentParameter(3, "Class", "mb-3");
        b.AddComponentParameter(4, "ChildContent", Text(
            "Importez un tournoi au format FIDE TRF16 (exporte depuis Zugzwang, JaVaFo, bbpPairings, " +
            "etc.). Un nouveau tournoi sera cree avec les joueurs, rondes et resultats presents " +
            "dans le fichier. Les joueurs deja connus de votre base seront reutilises."));
        b.CloseComponent();

        if (_preview is null)
        {
            // The position:relative style lets the invisible InputFile rendered in RenderDropZone
            // stretch over this whole paper.
            b.OpenComponent<MudPaper>(10);
            b.AddComponentParameter(11, "Class", "pa-4");
            b.AddComponentParameter(12, "Outlined", true);
            b.AddComponentParameter(13, "Style", "border-style:dashed;text-align:center;position:relative;");
            b.AddComponentParameter(14, "ChildContent", new RenderFragment(RenderDropZone));
            b.CloseComponent();

            // Only reachable with _preview null, because the file input that starts parsing exists
            // only in this branch.
            if (_parsing)
            {
                b.OpenComponent<MudProgressLinear>(20);
                b.AddComponentParameter(21, "Indeterminate", true);
                b.AddComponentParameter(22, "Color", Color.Primary);
                b.AddComponentParameter(23, "Class", "mt-3");
                b.CloseComponent();
                b.OpenComponent<MudText>(24);
                b.AddComponentParameter(25, "Typo", Typo.caption);
                b.AddComponentParameter(26, "Color", Color.Secondary);
                b.AddComponentParameter(27, "Class", "mt-1");
                b.AddComponentParameter(28, "ChildContent", Text("Analyse du fichier..."));
                b.CloseComponent();
            }

            if (!string.IsNullOrEmpty(_errorMessage))
            {
                b.OpenComponent<MudAlert>(30);
                b.AddComponentParameter(31, "Severity", Severity.Error);
                b.AddComponentParameter(32, "Class", "mt-3");
                b.AddComponentParameter(33, "ChildContent", Text(_errorMessage));
                b.CloseComponent();
            }
        }
        else
        {
            // Copies the field into a non-null local that the lambda passes to the static
            // RenderPreview.
            var preview = _preview;

            b.OpenComponent<MudPaper>(40);
            b.AddComponentParameter(41, "Elevation", 0);
            b.AddComponentParameter(42, "Class", "pa-3");
            b.AddComponentParameter(43, "Style", "background:var(--mud-palette-background-grey);");
            b.AddComponentParameter(44, "ChildContent", new RenderFragment(pb => RenderPreview(pb, preview)));
            b.CloseComponent();

            b.OpenComponent<MudSelect<TournamentType>>(50);
            b.AddComponentParameter(51, "Label", "Cadence du tournoi");
            b.AddComponentParameter(52, "Variant", Variant.Outlined);
            b.AddComponentParameter(53, "Margin", Margin.Dense);
            b.AddComponentParameter(54, "Class", "mt-3");
            b.AddComponentParameter(55, "HelperText", "Le format TRF ne porte pas toujours la cadence : verifiez-la. Elle determine l'Elo utilise (standard / rapide / blitz).");
            // Value and ValueChanged together form a manual two-way binding. The callback is
            // created with this component as receiver, so a pick re-renders the dialog with the
            // new _selectedType.
            b.AddComponentParameter(56, "Value", _selectedType);
            b.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<TournamentType>(this, value => _selectedType = value));
            b.AddComponentParameter(58, "ChildContent", new RenderFragment(RenderTypeOptions));
            b.CloseComponent();

            if (!string.IsNullOrEmpty(_errorMessage))
            {
                b.OpenComponent<MudAlert>(60);
                b.AddComponentParameter(61, "Severity", Severity.Error);
                b.AddComponentParameter(62, "Class", "mt-3");
                b.AddComponentParameter(63, "ChildContent", Text(_errorMessage));
                b.CloseComponent();
            }
        }
    }

    /// <summary>
    /// The InputFile is absolutely positioned over the parent paper with opacity 0, so a click
    /// anywhere on the visible icon or text opens the browser's file picker. The accept attribute
    /// only filters that picker; it does not validate the file.
    /// </summary>
    private void RenderDropZone(RenderTreeBuilder b)
    {
        b.OpenComponent<MudIcon>(0);
        b.AddComponentParameter(1, "Icon", FileIcon);
        b.AddComponentParameter(2, "Size", Size.Large);
        b.AddComponentParameter(3, "Color", Color.Primary);
        b.CloseComponent();
        b.OpenComponent<MudText>(4);
        b.AddComponentParameter(5, "Typo", Typo.body1);
        b.AddComponentParameter(6, "Class", "mt-2");
        b.AddComponentParameter(7, "ChildContent", Text("Selectionner un fichier .trf"));
        b.CloseComponent();
        b.OpenComponent<InputFile>(8);
        b.AddAttribute(9, "accept", ".trf");
        b.AddComponentParameter(10, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnInputChange));
        b.AddAttribute(11, "style", "position:absolute;inset:0;opacity:0;cursor:pointer;");
        b.CloseComponent();
    }

    /// <summary>
    /// Static, so it depends only on the preview it is given. Each nested fragment numbers its own
    /// frames from 0.
    /// </summary>
    private static void RenderPreview(RenderTreeBuilder b, TrfImportPreview preview)
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.subtitle1);
        b.AddComponentParameter(2, "ChildContent", new RenderFragment(tb =>
        {
            tb.OpenElement(0, "strong");
            tb.AddContent(1, preview.TournamentName);
            tb.CloseElement();
        }));
        b.CloseComponent();

        // The city and arbiter line is emitted only when at least one of the two has
        // non-whitespace text.
        if (!string.IsNullOrWhiteSpace(preview.City) || !string.IsNullOrWhiteSpace(preview.ChiefArbiter))
        {
            b.OpenComponent<MudText>(10);
            b.AddComponentParameter(11, "Typo", Typo.body2);
            b.AddComponentParameter(12, "Color", Color.Secondary);
            b.AddComponentParameter(13, "ChildContent", new RenderFragment(tb =>
            {
                if (!string.IsNullOrWhiteSpace(preview.City))
                {
                    tb.OpenComponent<MudIcon>(0);
                    tb.AddComponentParameter(1, "Icon", CityIcon);
                    tb.AddComponentParameter(2, "Size", Size.Small);
                    tb.AddComponentParameter(3, "Style", "vertical-align:middle;");
                    tb.CloseComponent();
                    tb.AddContent(4, " ");
                    tb.AddContent(5, preview.City);
                }
                if (!string.IsNullOrWhiteSpace(preview.ChiefArbiter))
                {
                    // The " · " separator is written whenever an arbiter exists, even without a
                    // city, in which case the line starts with it.
                    tb.AddContent(10, " · ");
                    tb.OpenComponent<MudIcon>(11);
                    tb.AddComponentParameter(12, "Icon", ArbiterIcon);
                    tb.AddComponentParameter(13, "Size", Size.Small);
                    tb.AddComponentParameter(14, "Style", "vertical-align:middle;");
                    tb.CloseComponent();
                    tb.AddContent(15, " ");
                    tb.AddContent(16, preview.ChiefArbiter);
                }
            }));
            b.CloseComponent();
        }

        b.OpenComponent<MudText>(20);
        b.AddComponentParameter(21, "Typo", Typo.body2);
        b.AddComponentParameter(22, "Color", Color.Secondary);
        b.AddComponentParameter(23, "Class", "mt-1");
        b.AddComponentParameter(24, "ChildContent", new RenderFragment(tb =>
        {
            // Shows the start date alone when EndDate is null, otherwise "start - end", both in
            // dd/MM/yyyy.
            tb.AddContent(0, preview.StartDate.ToString("dd/MM/yyyy"));
            if (preview.EndDate.HasValue)
            {
                tb.AddContent(1, " - ");
                tb.AddContent(2, preview.EndDate.Value.ToString("dd/MM/yyyy"));
            }
        }));
        b.CloseComponent();

        b.OpenComponent<MudDivider>(30);
        b.AddComponentParameter(31, "Class", "my-3");
        b.CloseComponent();

        // Two summary rows: player counts split into already-known and new, and planned versus
        // played rounds.
        b.OpenComponent<MudList<string>>(40);
        b.AddComponentParameter(41, "Dense", true);
        b.AddComponentParameter(42, "ChildContent", new RenderFragment(lb =>
        {
            lb.OpenComponent<MudListItem<string>>(0);
            lb.AddComponentParameter(1, "Icon", PlayersIcon);
            lb.AddComponentParameter(2, "ChildContent", new RenderFragment(ib =>
            {
                ib.OpenElement(0, "strong");
                ib.AddContent(1, preview.PlayerCount);
                ib.CloseElement();
                ib.AddContent(2, " joueur(s) — ");
                ib.AddContent(3, preview.MatchedPlayers);
                ib.AddContent(4, " deja dans votre base, ");
                ib.OpenElement(5, "strong");
                ib.AddContent(6, preview.NewPlayers);
                ib.AddContent(7, " nouveau(x)");
                ib.CloseElement();
            }));
            lb.CloseComponent();

            lb.OpenComponent<MudListItem<string>>(10);
            lb.AddComponentParameter(11, "Icon", RoundsIcon);
            lb.AddComponentParameter(12, "ChildContent", new RenderFragment(ib =>
            {
                ib.OpenElement(0, "strong");
                ib.AddContent(1, preview.TotalRounds);
                ib.CloseElement();
                ib.AddContent(2, " rondes prevues, ");
                ib.OpenElement(3, "strong");
                ib.AddContent(4, preview.CompletedRounds);
                ib.AddContent(5, " jouee(s)");
                ib.CloseElement();
            }));
            lb.CloseComponent();
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// Offers exactly the three cadences Standard, Rapid and Blitz, labelled in French.
    /// </summary>
    private static void RenderTypeOptions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelectItem<TournamentType>>(0);
        b.AddComponentParameter(1, "Value", TournamentType.Standard);
        b.AddComponentParameter(2, "ChildContent", Text("Classique"));
        b.CloseComponent();

        b.OpenComponent<MudSelectItem<TournamentType>>(3);
        b.AddComponentParameter(4, "Value", TournamentType.Rapid);
        b.AddComponentParameter(5, "ChildContent", Text("Rapide"));
        b.CloseComponent();

        b.OpenComponent<MudSelectItem<TournamentType>>(6);
        b.AddComponentParameter(7, "Value", TournamentType.Blitz);
        b.AddComponentParameter(8, "ChildContent", Text("Blitz"));
        b.CloseComponent();
    }

    /// <summary>
    /// "Annuler" is always present. The other two buttons appear only once a preview exists. All
    /// three take Disabled from _importing, so none can be clicked while ImportAsync runs.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "Variant", Variant.Text);
        b.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddComponentParameter(3, "Disabled", _importing);
        b.AddComponentParameter(4, "ChildContent", Text("Annuler"));
        b.CloseComponent();

        if (_preview is not null)
        {
            b.OpenComponent<MudButton>(10);
            b.AddComponentParameter(11, "Variant", Variant.Text);
            b.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            b.AddComponentParameter(13, "Disabled", _importing);
            b.AddComponentParameter(14, "ChildContent", Text("Changer de fichier"));
            b.CloseComponent();

            b.OpenComponent<MudButton>(20);
            b.AddComponentParameter(21, "Variant", Variant.Filled);
            b.AddComponentParameter(22, "Color", Color.Primary);
            b.AddComponentParameter(23, "StartIcon", ImportIcon);
            b.AddComponentParameter(24, "Disabled", _importing);
            b.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            b.AddComponentParameter(26, "ChildContent", new RenderFragment(cb =>
            {
                if (_importing)
                {
                    cb.OpenComponent<MudProgressCircular>(0);
                    cb.AddComponentParameter(1, "Size", Size.Small);
                    cb.AddComponentParameter(2, "Indeterminate", true);
                    cb.AddComponentParameter(3, "Class", "mr-2");
                    cb.CloseComponent();
                }
                cb.AddContent(4, "Importer");
            }));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// Forwards e.File, the single selected file, and ignores a null one.
    /// </summary>
    private async Task OnInputChange(InputFileChangeEventArgs e)
    {
        if (e.File is { } file)
            await OnFileChanged(file);
    }

    private async Task OnFileChanged(IBrowserFile? file)
    {
        if (file is null) return;
        // Clears an earlier error and shows the progress bar before the first await, because
        // StateHasChanged renders immediately.
        _errorMessage = null;
        _parsing = true;
        StateHasChanged();
        try
        {
            // Buffer en memoire pour pouvoir relire le fichier a la confirmation.
            using var ms = new MemoryStream();
            {
                // The limit is 20 * 1024 * 1024 = 20,971,520 bytes. A larger file makes the read
                // throw, which lands in the catch below as "Fichier illisible".
                await using var stream = file.OpenReadStream(maxAllowedSize: 20 * 1024 * 1024);
                await stream.CopyToAsync(ms);
                // ToArray copies the buffer out, so _fileBytes stays valid after ms is disposed.
                _fileBytes = ms.ToArray();
            }

            using var previewStream = new MemoryStream(_fileBytes);
            // The preview reads its own stream over the buffer, leaving _fileBytes untouched for
            // Confirm.
            _preview = await TrfImport.PreviewAsync(previewStream);
            _selectedType = _preview.DetectedType;
        }
        catch (Exception ex)
        {
            // Any failure, whether reading, size or parsing, returns to stage one by clearing both
            // the bytes and the preview, so Confirm cannot run on a half-loaded file.
            _errorMessage = "Fichier illisible : " + ex.Message;
            _fileBytes = null;
            _preview = null;
        }
        finally
        {
            // Runs on success and on failure alike, so the progress bar never stays visible.
            _parsing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Goes back to the file-selection stage. _selectedType is left as it is but is overwritten by
    /// the next successful preview. The EventCallback that calls this method re-renders afterwards.
    /// </summary>
    private void Reset()
    {
        _preview = null;
        _fileBytes = null;
        _errorMessage = null;
    }

    private async Task Confirm()
    {
        // Guards against being called with no buffered file, for example after Reset or a failed
        // read.
        if (_fileBytes is null) return;
        _importing = true;
        _errorMessage = null;
        // Renders the disabled buttons and the spinner before the awaits.
        StateHasChanged();
        try
        {
            var userId = await AuthZ.GetCurrentUserIdAsync();
            using var stream = new MemoryStream(_fileBytes);
            // On success the dialog closes with DialogResult.Ok carrying the new id. _importing is
            // not reset because the component is going away.
            var id = await TrfImport.ImportAsync(stream, userId, overrideType: _selectedType);
            MudDialog.Close(DialogResult.Ok(id));
        }
        catch (Exception ex)
        {
            // Les exceptions EF Core masquent la cause reelle derriere "See the
            // inner exception" : on remonte toute la chaine pour le diagnostic.
            _errorMessage = "Erreur lors de l'import : " + FlattenMessages(ex);
            // Re-enables the buttons and keeps the preview and bytes, so the user can change the
            // cadence and retry without reselecting the file.
            _importing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Walks the InnerException chain from the outermost exception inward and joins every message.
    /// For example, an outer "A" wrapping an inner "B" gives "A -&gt; B".
    /// </summary>
    private static string FlattenMessages(Exception ex)
    {
        var messages = new System.Collections.Generic.List<string>();
        Exception? current = ex;
        while (current is not null)
        {
            messages.Add(current.Message);
            current = current.InnerException;
        }
        return string.Join(" -> ", messages);
    }

    /// <summary>
    /// Closes the dialog with a cancelled result and no tournament id.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
