/*
 * Builds a MudBlazor confirmation dialog entirely in C# through BuildRenderTree rather than Razor
 * markup. Title, body and buttons are separate methods handed as RenderFragment delegates to the
 * TitleContent, DialogContent and DialogActions slots of MudDialog. The body wording depends on
 * whether TournamentName holds text, and a checkbox updates _skipFuture. Cancel dismisses the
 * cascaded dialog instance, while Publier closes it with an Ok result carrying _skipFuture, so the
 * caller learns both the decision and the "don't show again" choice.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Zugzwang.SharedUI.Components;

/// <summary>Modale de confirmation avant publication vers chesstournament.fr.</summary>
public class PublishConfirmDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup shared by the title icon and the publish button's StartIcon, so both show
    /// the same glyph.
    /// </summary>
    private const string CloudUploadIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19.35 10.04C18.67 6.59 15.64 4 12 4 9.11 4 6.6 5.64 5.35 8.04 2.34 8.36 0 10.91 0 14c0 3.31 2.69 6 6 6h13c2.76 0 5-2.24 5-5 0-2.64-2.05-4.78-4.65-4.96zM14 13v4h-4v-4H7l5-5 5 5h-3z\"/>";

    /// <summary>
    /// Link target used by RenderSiteLink in both body sentences.
    /// </summary>
    private const string PublicSiteUrl = "https://chesstournament.fr";

    /// <summary>
    /// Supplied by the hosting dialog as a cascading value; Cancel and Confirm dereference it, so
    /// the component only works when rendered inside such a dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// Starts false on each new dialog instance and is returned as the Ok result's data on confirm;
    /// nothing here stores it.
    /// </summary>
    private bool _skipFuture;

    /// <summary>
    /// Null, empty or whitespace selects the generic plural sentence instead of the named one.
    /// </summary>
    [Parameter] public string? TournamentName { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are scoped to each builder, so every nested fragment restarts at 0;
        // they must stay constant literals for Blazor's diffing.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // Casting the method group yields a delegate that MudDialog invokes later with its own
        // builder.
        builder.AddComponentParameter(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddComponentParameter(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex;align-items:center;gap:10px;");

        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", CloudUploadIcon);
        builder.AddComponentParameter(4, "Size", Size.Large);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.CloseComponent();

        builder.AddMarkupContent(6, " ");

        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.h6);
        builder.AddComponentParameter(9, "ChildContent",
            (RenderFragment)(b => b.AddContent(0, "Publier sur chesstournament.fr")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body1);
        builder.AddComponentParameter(2, "Class", "mb-3");
        // The two branches use different sequence numbers (3 and 4) so the diff sees a different
        // frame when the branch switches instead of patching one into the other.
        if (!string.IsNullOrWhiteSpace(TournamentName))
        {
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
            {
                b.AddMarkupContent(0, "Vous allez publier le tournoi ");
                b.OpenElement(1, "strong");
                // AddContent HTML-encodes the name as text, unlike the surrounding
                // AddMarkupContent calls, which insert raw HTML and are fed only fixed literals.
                b.AddContent(2, TournamentName);
                b.CloseElement();
                b.AddMarkupContent(3, " sur ");
                b.AddContent(4, (RenderFragment)RenderSiteLink);
                b.AddMarkupContent(5, ".");
            }));
        }
        else
        {
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b =>
            {
                b.AddMarkupContent(0, "Vos tournois vont etre publies sur le site public ");
                b.AddContent(1, (RenderFragment)RenderSiteLink);
                b.AddMarkupContent(2, ".");
            }));
        }
        builder.CloseComponent();

        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.body2);
        builder.AddComponentParameter(7, "Color", Color.Secondary);
        builder.AddComponentParameter(8, "Class", "mb-2");
        builder.AddComponentParameter(9, "ChildContent",
            (RenderFragment)(b => b.AddMarkupContent(0, "Elements rendus visibles au public :")));
        builder.CloseComponent();

        // Static raw HTML; the embedded line breaks and indentation are only whitespace inside the
        // list.
        builder.AddMarkupContent(10,
            "<ul style=\"margin:0 0 12px 20px;padding:0;color:var(--mud-palette-text-secondary);font-size:0.875rem;\">" +
            "<li>Joueurs inscrits, appariements et resultats</li>\r\n" +
            "            <li>Classements en temps reel avec departages</li>\r\n" +
            "            <li>Grilles Berger (toutes rondes) et dotation</li></ul>");

        builder.OpenComponent<MudAlert>(11);
        builder.AddComponentParameter(12, "Severity", Severity.Success);
        builder.AddComponentParameter(13, "Dense", true);
        builder.AddComponentParameter(14, "Variant", Variant.Outlined);
        builder.AddComponentParameter(15, "Class", "mb-2");
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Typo", Typo.body2);
            b.AddComponentParameter(2, "ChildContent", (RenderFragment)(t => t.AddMarkupContent(0,
                "Aucun doublon ne sera cree : si le tournoi est deja en ligne, il sera simplement mis a jour.")));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudCheckBox<bool>>(17);
        builder.AddComponentParameter(18, "Label", "Ne plus afficher ce message avant chaque publication");
        builder.AddComponentParameter(19, "Color", Color.Primary);
        builder.AddComponentParameter(20, "Size", Size.Small);
        // Value plus ValueChanged form a hand-written two-way binding; the callback is created
        // with this as receiver, so the component re-renders after the update and the box reflects
        // the new value.
        builder.AddComponentParameter(21, "Value", _skipFuture);
        builder.AddComponentParameter(22, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, v => _skipFuture = v));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because it reads only constants; both body sentences embed it as a nested fragment.
    /// </summary>
    private static void RenderSiteLink(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudLink>(0);
        builder.AddComponentParameter(1, "Href", PublicSiteUrl);
        // _blank opens the site in a new tab, leaving the dialog open.
        builder.AddComponentParameter(2, "Target", "_blank");
        builder.AddComponentParameter(3, "ChildContent",
            (RenderFragment)(b => b.AddMarkupContent(0, "<strong>chesstournament.fr</strong>")));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        // The factory overload takes a parameterless Action, so Cancel ignores the mouse event
        // arguments.
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Annuler")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, " ");

        builder.OpenComponent<MudButton>(4);
        builder.AddComponentParameter(5, "Variant", Variant.Filled);
        builder.AddComponentParameter(6, "Color", Color.Primary);
        builder.AddComponentParameter(7, "StartIcon", CloudUploadIcon);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(0, "Publier")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Produces a cancelled result; the caller gets no data and _skipFuture is discarded.
    /// </summary>
    private void Cancel() => MudDialog.Cancel();
    /// <summary>
    /// The result data is the bool itself: ticking the box then clicking Publier yields Ok(true),
    /// leaving it unticked yields Ok(false).
    /// </summary>
    private void Confirm() => MudDialog.Close(DialogResult.Ok(_skipFuture));
}
