/*
 * Shows a MudBlazor dialog, built in code rather than markup, that collects the city and chief
 * arbiter needed for a TRF16 export of a tournament. Both fields start from the tournament's
 * values. Each text field writes back into a private field through a callback bound to this
 * component, so every edit re-renders the dialog and re-evaluates whether export is allowed.
 * Export closes the cascaded dialog instance with an Ok result carrying the trimmed pair, and
 * Cancel closes it with a cancel result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Domain.Entities;

namespace Zugzwang.SharedUI.Components;

public class TrfExportDialog : ComponentBase
{
    /// <summary>
    /// SVG markup used both as the title icon and as the export button's StartIcon.
    /// </summary>
    private const string DownloadIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 9h-4V3H9v6H5l7 7 7-7zM5 18v2h14v-2H5z\"/>";

    /// <summary>
    /// Supplied by the hosting dialog. If it is null, Export and Cancel do nothing because of the
    /// null-conditional calls.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    /// <summary>
    /// Must be set before OnInitialized runs, because that method reads City and ChiefArbiter from
    /// it.
    /// </summary>
    [Parameter] public Tournament Tournament { get; set; } = default!;

    private string _city = "";
    private string _chiefArbiter = "";

    /// <summary>
    /// Whitespace-only input counts as empty, so a city of "  " keeps export disabled. Export
    /// repeats the same check.
    /// </summary>
    private bool CanExport => !string.IsNullOrWhiteSpace(_city) && !string.IsNullOrWhiteSpace(_chiefArbiter);

    /// <summary>
    /// Runs only once, so a later change to the Tournament parameter does not refresh the fields.
    /// Null values become empty strings.
    /// </summary>
    protected override void OnInitialized()
    {
        _city = Tournament.City ?? "";
        _chiefArbiter = Tournament.ChiefArbiter ?? "";
    }

    /// <summary>
    /// The title, content and actions slots are each passed as a RenderFragment method group. Each
    /// fragment uses its own sequence numbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex;align-items:center;gap:8px;");

        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", DownloadIcon);
        builder.AddComponentParameter(4, "Color", Color.Primary);
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.h6);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Exporter au format TRF16 (FIDE)")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "Color", Color.Secondary);
        builder.AddComponentParameter(3, "Class", "mb-3");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(b => b.AddContent(0,
            "Le format TRF16 est le fichier texte standard FIDE pour la soumission des tournois " +
            "au classement international et l'échange avec les logiciels d'appariement (JaVaFo, bbpPairings). " +
            "La ville et l'arbitre principal sont requis par le format.")));
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(5);
        // Each callback is created with this component as receiver, so after the assignment the
        // component re-renders and the button's Disabled state follows the new text.
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(grid =>
        {
            RenderTextFieldItem(grid, "Ville", "La ville est obligatoire", _city,
                EventCallback.Factory.Create<string>(this, value => _city = value));
            RenderTextFieldItem(grid, "Arbitre principal", "L'arbitre principal est obligatoire", _chiefArbiter,
                EventCallback.Factory.Create<string>(this, value => _chiefArbiter = value));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Being static, the helper cannot touch the caller's fields. It therefore receives the current
    /// value and a separate ValueChanged callback, and the callback performs the write.
    /// </summary>
    private static void RenderTextFieldItem(RenderTreeBuilder builder, string label, string requiredError,
        string value, EventCallback<string> valueChanged)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<string>>(0);
            item.AddComponentParameter(1, "Label", label);
            item.AddComponentParameter(2, "Required", true);
            item.AddComponentParameter(3, "RequiredError", requiredError);
            item.AddComponentParameter(4, "MaxLength", 200);
            item.AddComponentParameter(5, "Variant", Variant.Outlined);
            item.AddComponentParameter(6, "Value", value);
            item.AddComponentParameter(7, "ValueChanged", valueChanged);
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Annuler")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Variant", Variant.Filled);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.AddComponentParameter(7, "StartIcon", DownloadIcon);
        // Computed at render time, and kept current by the re-render that follows each edit.
        builder.AddComponentParameter(8, "Disabled", !CanExport);
        builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Export));
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Exporter")));
        builder.CloseComponent();
    }

    private void Export()
    {
        // Repeats the button's disabled condition, so Close is only ever reached with two
        // non-blank values.
        if (!CanExport)
            return;
        // The Ok payload is a (string, string) ValueTuple of city and chief arbiter, so " Lyon "
        // arrives as "Lyon". Callers must unpack that exact tuple type.
        MudDialog?.Close(DialogResult.Ok((_city.Trim(), _chiefArbiter.Trim())));
    }

    /// <summary>
    /// Closes the dialog as cancelled, with no data.
    /// </summary>
    private void Cancel() => MudDialog?.Cancel();
}
