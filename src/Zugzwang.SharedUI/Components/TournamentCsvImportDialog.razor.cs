/*
 * A Blazor dialog that imports players into one tournament from an uploaded CSV or TRF file, in
 * two steps. Picking a file reads it into a byte buffer and asks the import service for a preview
 * of counts and warnings, which then replaces the file picker. Confirm passes the same buffered
 * bytes to the import service again and closes the dialog with the count it returns; Reset drops
 * the preview and buffer so another file can be chosen. The _parsing and _importing flags drive
 * the progress indicators and disable buttons, and _errorMessage shows failures from either step.
 * The markup is built by hand in BuildRenderTree and its RenderFragment helpers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.SharedUI.Components;

public class TournamentCsvImportDialog : ComponentBase
{
    // ── Icons ──────────────────────────────────────────────────────────

    private const string UploadIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16h6v-6h4l-7-7-7 7h4zm-4 2h14v2H5z\"/>";
    private const string FileUploadIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm4 18H6V4h7v5h5v11zM8 15.01l1.41 1.41L11 14.84V19h2v-4.16l1.59 1.59L16 15.01 12.01 11z\"/>";
    private const string RowsIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M21,8H3V4h18V8z M21,10H3v4h18V10z M21,16H3v4h18V16z\"/>";
    /// <summary>
    /// Unlike the other icons this one is static readonly, because a const cannot hold the result
    /// of a method call; the Replace runs once, when the type is initialized.
    /// </summary>
    private static readonly string PersonAddIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 12c2.21 0 4-1.790 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm-9-2V7H4v3H1v2h3v3h2v-3h3v-2H6zm9 4c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4z\"/>".Replace("1.790", "1.79");
    private const string PeopleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z\"/>";
    private const string CheckCircleIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z\"/>";
    private const string ErrorIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";
    private const string DownloadDoneIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M5 18h14v2H5v-2zm4.6-2.7L5 10.7l2-1.9 2.6 2.6L17 4l2 2-9.4 9.3z\"/>";

    // ── Parameters & cascaded ──────────────────────────────────────────

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>Tournoi cible de l'import.</summary>
    [Parameter] public Guid TournamentId { get; set; }

    // ── Injected services ──────────────────────────────────────────────

    [Inject] private ITournamentCsvImportService CsvImport { get; set; } = null!;

    // ── State ──────────────────────────────────────────────────────────

    private TournamentCsvImportPreview? _preview;
    /// <summary>
    /// After a successful parse this buffer and _preview are both set, and every failure path or
    /// Reset clears both, so Confirm can treat a null buffer as "nothing to import".
    /// </summary>
    private byte[]? _fileBytes;   // buffer garde en memoire entre parse et import
    /// <summary>
    /// True only while the file is read and previewed; it shows the progress bar under the picker.
    /// </summary>
    private bool _parsing;
    /// <summary>
    /// While true, all three action buttons are disabled and the confirm button shows a spinner,
    /// which blocks double submission and closing mid-import.
    /// </summary>
    private bool _importing;
    /// <summary>
    /// Shared by the parse and import steps; each step clears it when it starts, and Reset clears
    /// it too.
    /// </summary>
    private string? _errorMessage;

    // ── Rendering ──────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals so the renderer can match frames between
        // renders; a new frame needs a number not used elsewhere in the same builder.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(12, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(113, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display:flex;align-items:center;gap:8px;");
        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, "Icon", UploadIcon);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.CloseComponent();
        builder.AddMarkupContent(7, " ");
        builder.OpenComponent<MudText>(8);
        builder.AddComponentParameter(9, "Typo", Typo.h6);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(text => text.AddContent(11, "Importer des joueurs")));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The body depends on _preview: with none, it shows the drop zone, a progress bar while
    /// parsing and any parse error; once a preview exists, it shows the summary and any import
    /// error.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(13);
        builder.AddComponentParameter(14, "Typo", Typo.body2);
        builder.AddComponentParameter(15, "Color", Color.Secondary);
        builder.AddComponentParameter(16, "Class", "mb-3");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(text =>
            text.AddMarkupContent(18,
                "Importez une liste de joueurs depuis un fichier <strong>CSV</strong> (format export Zugzwang) " +
                "ou un fichier <strong>TRF16</strong> FIDE (les parties eventuelles seront ignorees, " +
                "seuls les joueurs sont inscrits). Le format est detecte automatiquement.")));
        builder.CloseComponent();

        if (_preview is null)
        {
            builder.OpenComponent<MudPaper>(21);
            builder.AddComponentParameter(22, "Class", "pa-4");
            builder.AddComponentParameter(23, "Outlined", true);
            builder.AddComponentParameter(24, "Style", "border-style:dashed;text-align:center;position:relative;");
            builder.AddAttribute(25, "ChildContent", (RenderFragment)RenderFilePicker);
            builder.CloseComponent();

            if (_parsing)
            {
                builder.OpenComponent<MudProgressLinear>(41);
                builder.AddComponentParameter(42, "Indeterminate", true);
                builder.AddComponentParameter(43, "Color", Color.Primary);
                builder.AddComponentParameter(44, "Class", "mt-3");
                builder.CloseComponent();
                builder.AddMarkupContent(45, " ");
                builder.OpenComponent<MudText>(46);
                builder.AddComponentParameter(47, "Typo", Typo.caption);
                builder.AddComponentParameter(48, "Color", Color.Secondary);
                builder.AddComponentParameter(49, "Class", "mt-1");
                builder.AddAttribute(50, "ChildContent", (RenderFragment)(text => text.AddContent(51, "Analyse du fichier...")));
                builder.CloseComponent();
            }

            if (!string.IsNullOrEmpty(_errorMessage))
            {
                builder.OpenComponent<MudAlert>(52);
                builder.AddComponentParameter(53, "Severity", Severity.Error);
                builder.AddComponentParameter(54, "Class", "mt-3");
                builder.AddAttribute(55, "ChildContent", (RenderFragment)(alert => alert.AddContent(56, _errorMessage)));
                builder.CloseComponent();
            }
        }
        else
        {
            builder.OpenComponent<MudPaper>(57);
            builder.AddComponentParameter(58, "Elevation", 0);
            builder.AddComponentParameter(59, "Class", "pa-3");
            builder.AddComponentParameter(60, "Style", "background:var(--mud-palette-background-grey);");
            builder.AddAttribute(61, "ChildContent", (RenderFragment)RenderPreview);
            builder.CloseComponent();

            // This alert repeats the one in the other branch with its own sequence numbers, so a
            // failed import shows its message under the summary.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                builder.OpenComponent<MudAlert>(108);
                builder.AddComponentParameter(109, "Severity", Severity.Error);
                builder.AddComponentParameter(110, "Class", "mt-3");
                builder.AddAttribute(111, "ChildContent", (RenderFragment)(alert => alert.AddContent(112, _errorMessage)));
                builder.CloseComponent();
            }
        }
    }

    /// <summary>
    /// The InputFile is stretched invisibly over the whole dashed paper with opacity 0, so a click
    /// anywhere on it opens the file chooser; the paper's position:relative is what lets inset:0
    /// cover it.
    /// </summary>
    private void RenderFilePicker(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudIcon>(26);
        builder.AddComponentParameter(27, "Icon", FileUploadIcon);
        builder.AddComponentParameter(28, "Size", Size.Large);
        builder.AddComponentParameter(29, "Color", Color.Primary);
        builder.CloseComponent();
        builder.AddMarkupContent(30, " ");
        builder.OpenComponent<MudText>(31);
        builder.AddComponentParameter(32, "Typo", Typo.body1);
        builder.AddComponentParameter(33, "Class", "mt-2");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(text => text.AddContent(35, "Selectionner un fichier .csv ou .trf")));
        builder.CloseComponent();
        builder.AddMarkupContent(36, " ");
        builder.OpenComponent<InputFile>(37);
        // The accept filter only narrows the browser's file dialog; the format is still detected
        // by the import service from the content.
        builder.AddAttribute(38, "accept", ".csv,.trf");
        builder.AddComponentParameter(39, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnInputChange));
        builder.AddAttribute(40, "style", "position:absolute;inset:0;opacity:0;cursor:pointer;");
        builder.CloseComponent();
    }

    /// <summary>
    /// Only called from the branch where _preview is set, which is why the null-forgiving operator
    /// holds; the local copy is what every nested fragment reads.
    /// </summary>
    private void RenderPreview(RenderTreeBuilder builder)
    {
        var preview = _preview!;

        builder.OpenComponent<MudList<string>>(62);
        builder.AddComponentParameter(63, "Dense", true);
        builder.AddAttribute(64, "ChildContent", (RenderFragment)(list =>
        {
            list.OpenComponent<MudListItem<string>>(65);
            list.AddComponentParameter(66, "Icon", RowsIcon);
            list.AddAttribute(67, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(68, "strong");
                item.AddContent(69, preview.TotalRows);
                item.CloseElement();
                item.AddMarkupContent(70, " ligne(s) dans le fichier");
            }));
            list.CloseComponent();
            list.AddMarkupContent(71, " ");

            list.OpenComponent<MudListItem<string>>(72);
            list.AddComponentParameter(73, "Icon", PersonAddIcon);
            list.AddComponentParameter(74, "IconColor", Color.Success);
            list.AddAttribute(75, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(76, "strong");
                item.AddContent(77, preview.NewPlayers);
                item.CloseElement();
                item.AddMarkupContent(78, " nouveau(x) joueur(s) a creer");
            }));
            list.CloseComponent();
            list.AddMarkupContent(79, " ");

            list.OpenComponent<MudListItem<string>>(80);
            list.AddComponentParameter(81, "Icon", PeopleIcon);
            list.AddComponentParameter(82, "IconColor", Color.Info);
            list.AddAttribute(83, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(84, "strong");
                item.AddContent(85, preview.ExistingPlayers);
                item.CloseElement();
                item.AddMarkupContent(86, " joueur(s) deja connu(s) a inscrire");
            }));
            list.CloseComponent();

            // Players already in the tournament are listed only when there are some, and they are
            // not counted in toRegister.
            if (preview.AlreadyRegistered > 0)
            {
                list.OpenComponent<MudListItem<string>>(87);
                list.AddComponentParameter(88, "Icon", CheckCircleIcon);
                list.AddComponentParameter(89, "IconColor", Color.Warning);
                list.AddAttribute(90, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(91, "strong");
                    item.AddContent(92, preview.AlreadyRegistered);
                    item.CloseElement();
                    item.AddMarkupContent(93, " joueur(s) deja inscrit(s) a ce tournoi (ignores)");
                }));
                list.CloseComponent();
            }

            // Invalid rows likewise appear only when present and are left out of the number to
            // register.
            if (preview.InvalidRows > 0)
            {
                list.OpenComponent<MudListItem<string>>(94);
                list.AddComponentParameter(95, "Icon", ErrorIcon);
                list.AddComponentParameter(96, "IconColor", Color.Error);
                list.AddAttribute(97, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenElement(98, "strong");
                    item.AddContent(99, preview.InvalidRows);
                    item.CloseElement();
                    item.AddMarkupContent(100, " ligne(s) invalide(s) (nom et prenom vides)");
                }));
                list.CloseComponent();
            }
        }));
        builder.CloseComponent();

        if (preview.Warnings.Count > 0)
        {
            builder.OpenComponent<MudAlert>(101);
            builder.AddComponentParameter(102, "Severity", Severity.Warning);
            builder.AddComponentParameter(103, "Dense", true);
            builder.AddComponentParameter(104, "Class", "mt-2");
            builder.AddAttribute(105, "ChildContent", (RenderFragment)(alert =>
            {
                // Each warning gets its own div, so several warnings stack one per line in a
                // single alert.
                foreach (var warning in preview.Warnings)
                {
                    alert.OpenElement(106, "div");
                    alert.AddContent(107, warning);
                    alert.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Cancel is always rendered; the change-file and confirm buttons are only added once a preview
    /// exists.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(114);
        builder.AddComponentParameter(115, "Variant", Variant.Text);
        builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(117, "Disabled", _importing);
        builder.AddAttribute(118, "ChildContent", (RenderFragment)(button => button.AddContent(119, "Annuler")));
        builder.CloseComponent();

        if (_preview is null) return;

        // Only new and already known players are registered, so with 5 new, 3 existing and 2
        // already registered the button reads "Inscrire 8 joueur(s)".
        var toRegister = _preview.NewPlayers + _preview.ExistingPlayers;

        builder.OpenComponent<MudButton>(120);
        builder.AddComponentParameter(121, "Variant", Variant.Text);
        builder.AddComponentParameter(122, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        builder.AddComponentParameter(123, "Disabled", _importing);
        builder.AddAttribute(124, "ChildContent", (RenderFragment)(button => button.AddContent(125, "Changer de fichier")));
        builder.CloseComponent();
        builder.AddMarkupContent(126, " ");

        builder.OpenComponent<MudButton>(127);
        builder.AddComponentParameter(128, "Variant", Variant.Filled);
        builder.AddComponentParameter(129, "Color", Color.Primary);
        builder.AddComponentParameter(130, "StartIcon", DownloadDoneIcon);
        // The confirm button is also disabled when the preview finds no one to register, for
        // example a file whose rows are all invalid.
        builder.AddComponentParameter(131, "Disabled", _importing || toRegister == 0);
        builder.AddComponentParameter(132, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddAttribute(133, "ChildContent", (RenderFragment)(button =>
        {
            if (_importing)
            {
                button.OpenComponent<MudProgressCircular>(134);
                button.AddComponentParameter(135, "Size", Size.Small);
                button.AddComponentParameter(136, "Indeterminate", true);
                button.AddComponentParameter(137, "Class", "mr-2");
                button.CloseComponent();
            }
            button.AddContent(138, "Inscrire ");
            button.AddContent(139, toRegister);
            button.AddMarkupContent(140, " joueur(s)");
        }));
        builder.CloseComponent();
    }

    // ── Actions ────────────────────────────────────────────────────────

    private async Task OnInputChange(InputFileChangeEventArgs e)
    {
        var file = e.File;
        // If no file came with the event, nothing changes.
        if (file is null) return;

        _errorMessage = null;
        _parsing = true;
        // This forces a render before the first await, so the progress bar appears while the file
        // is still being read.
        StateHasChanged();

        try
        {
            // Bufferise le fichier en memoire (plafonne a 10 Mo) pour que
            // l'etape de preview et l'etape d'import y accedent independamment.
            await using var ms = new MemoryStream();
            // The cap is 10 * 1024 * 1024 = 10,485,760 bytes; a larger file makes the read throw,
            // and the catch below reports it as an unreadable file.
            await using var stream = file.OpenReadStream(maxAllowedSize: 10 * 1024 * 1024);
            await stream.CopyToAsync(ms);
            _fileBytes = ms.ToArray();

            // The preview reads from a fresh stream over the buffer, so it starts at position 0;
            // Confirm wraps the same bytes in another new stream for the import.
            using var previewStream = new MemoryStream(_fileBytes);
            _preview = await CsvImport.PreviewAsync(TournamentId, previewStream);
        }
        catch (Exception ex)
        {
            _errorMessage = $"Fichier illisible : {FlattenMessages(ex)}";
            // Both are cleared on failure, so the picker view returns with the error alert under
            // it.
            _fileBytes = null;
            _preview = null;
        }
        finally
        {
            _parsing = false;
            // Running in finally ensures the progress bar goes away and the outcome is shown
            // whether the parse succeeded or threw.
            StateHasChanged();
        }
    }

    /// <summary>
    /// No StateHasChanged is needed here, because a button's EventCallback created with this
    /// component re-renders it after the handler returns, bringing back the file picker.
    /// </summary>
    private void Reset()
    {
        _preview = null;
        _fileBytes = null;
        _errorMessage = null;
    }

    private async Task Confirm()
    {
        // Without a buffered file there is nothing to send, so the click does nothing.
        if (_fileBytes is null) return;

        _importing = true;
        _errorMessage = null;
        // Rendering before the await shows the spinner and disables the buttons while the import
        // runs.
        StateHasChanged();

        try
        {
            using var stream = new MemoryStream(_fileBytes);
            var count = await CsvImport.ImportAsync(TournamentId, stream);
            // The caller receives the count returned by ImportAsync as the dialog's data;
            // _importing is not reset because the dialog is closing.
            MudDialog.Close(DialogResult.Ok(count));
        }
        catch (Exception ex)
        {
            // On failure the preview and buffer are kept, so after the error shows the user can
            // retry the same file or choose another.
            _errorMessage = $"Erreur lors de l'import : {FlattenMessages(ex)}";
            // Clearing the flag re-enables the buttons; the explicit StateHasChanged then shows
            // the alert and the enabled buttons.
            _importing = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Concatene le message d'une exception et de toutes ses inner exceptions :
    /// EF Core encapsule frequemment le vrai message de la base dans
    /// une inner, qu'on veut voir a l'ecran pour diagnostiquer.
    /// </summary>
    private static string FlattenMessages(Exception ex)
    {
        // Messages are collected from the outer exception inward, so an outer "A" wrapping an
        // inner "B" gives "A -> B".
        var parts = new List<string>();
        var current = ex;
        while (current is not null)
        {
            parts.Add(current.Message);
            current = current.InnerException;
        }
        return string.Join(" -> ", parts);
    }

    /// <summary>
    /// Cancelling closes the dialog with no data, unlike Confirm, which returns the imported count.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
}
