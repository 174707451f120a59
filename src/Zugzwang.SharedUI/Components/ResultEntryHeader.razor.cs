/*
 * Renders a result-entry header with four parts: a count with a progress bar, a keyboard-shortcut
 * hint, a numeric field for jumping to a board, and a single-select toggle group for filtering.
 * BuildRenderTree builds the tree by hand, and RenderFilterItems and AddFilterItem supply the
 * toggle items. The counts arrive as parameters and are only displayed. The component keeps local
 * state only for the jump field and the current filter. A filter change updates Filter and then
 * raises FilterChanged; a positive jump value raises OnGoToBoard.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Zugzwang.SharedUI.Components;

public class ResultEntryHeader : ComponentBase
{
    /// <summary>
    /// Raw SVG element markup given to MudIcon as its Icon value, and to the numeric field as
    /// AdornmentIcon in the case of BoardIcon.
    /// </summary>
    private const string KeyboardIcon =
        "<path d=\"M20 5H4c-1.1 0-1.99.9-1.99 2L2 17c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm-9 3h2v2h-2V8zm0 3h2v2h-2v-2zM8 8h2v2H8V8zm0 3h2v2H8v-2zm-1 2H5v-2h2v2zm0-3H5V8h2v2zm9 7H8v-2h8v2zm0-4h-2v-2h2v2zm0-3h-2V8h2v2zm3 3h-2v-2h2v2zm0-3h-2V8h2v2z\"/><path d=\"M0 0h24v24H0zm0 0h24v24H0z\" fill=\"none\"/>";

    private const string BoardIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M10 10.02h5V21h-5zM17 21h3c1.1 0 2-.9 2-2v-9h-5v11zm3-18H5c-1.1 0-2 .9-2 2v3h19V5c0-1.1-.9-2-2-2zM3 19c0 1.1.9 2 2 2h3V10H3v9z\"/>";

    /// <summary>
    /// Entered and Total drive the "x / y" text and Progress, and Total is also the count beside
    /// the "Toutes" item; nothing here checks that PendingCount and EnteredCount add up to Total.
    /// </summary>
    [Parameter][EditorRequired] public int Entered { get; set; }
    [Parameter][EditorRequired] public int Total { get; set; }
    [Parameter][EditorRequired] public int PendingCount { get; set; }
    [Parameter][EditorRequired] public int EnteredCount { get; set; }
    /// <summary>
    /// Paired with FilterChanged so a parent can bind it two-way; OnFilterChangedInternal also
    /// writes it directly.
    /// </summary>
    [Parameter] public ResultEntryFilter Filter { get; set; }
    [Parameter] public EventCallback<ResultEntryFilter> FilterChanged { get; set; }
    [Parameter] public EventCallback<int> OnGoToBoard { get; set; }

    /// <summary>
    /// Holds the last value typed in the jump field; the field gets its Value from here on each
    /// render, so without storing it the field would show null again after a re-render.
    /// </summary>
    private int? _goToBoard;

    /// <summary>
    /// Percentage for the progress bar, e.g. Entered 12 and Total 40 gives 30; a Total of zero or
    /// less yields 0 instead of dividing by it.
    /// </summary>
    private double Progress => Total > 0 ? (double)Entered / Total * 100 : 0;

    /// <summary>
    /// Sequence numbers are fixed literals, unique and rising within this builder, so the renderer
    /// can match frames between renders; they must not be computed at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "result-entry-header mb-3");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "result-entry-line1");

        builder.OpenElement(4, "div");
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.h6);
        builder.AddComponentParameter(7, "Style", "margin:0;");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(0, Entered);
            b.AddContent(1, " / ");
            b.AddContent(2, Total);
            b.AddMarkupContent(3, " resultats saisis");
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudProgressLinear>(9);
        builder.AddComponentParameter(10, "Color", Color.Success);
        builder.AddComponentParameter(11, "Value", Progress);
        builder.AddComponentParameter(12, "Size", Size.Small);
        builder.AddComponentParameter(13, "Rounded", true);
        builder.AddComponentParameter(14, "Class", "mt-1");
        builder.AddComponentParameter(15, "Style", "max-width:320px;");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "shortcuts-hint");
        builder.OpenComponent<MudIcon>(18);
        builder.AddComponentParameter(19, "Icon", KeyboardIcon);
        builder.AddComponentParameter(20, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(21, " ");
        builder.AddMarkupContent(22,
            "<span>Raccourcis : <strong>1</strong> 1-0 · <strong>2</strong> 0-1 · <strong>3</strong> ½-½ · <strong>Tab</strong> suivant</span>");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "result-entry-line2 mt-2");

        builder.OpenComponent<MudNumericField<int?>>(25);
        builder.AddComponentParameter(26, "Value", _goToBoard);
        // Creating the callback with this as receiver makes the component re-render after
        // OnGoToBoardChanged completes.
        builder.AddComponentParameter(27, "ValueChanged",
            EventCallback.Factory.Create<int?>(this, OnGoToBoardChanged));
        builder.AddComponentParameter(28, "Placeholder", "Aller a table n°...");
        builder.AddComponentParameter(29, "Variant", Variant.Outlined);
        builder.AddComponentParameter(30, "Margin", Margin.Dense);
        builder.AddComponentParameter(31, "HideSpinButtons", true);
        builder.AddComponentParameter(32, "Adornment", Adornment.Start);
        builder.AddComponentParameter(33, "AdornmentIcon", BoardIcon);
        builder.AddComponentParameter(34, "Style", "max-width:200px;");
        builder.CloseComponent();

        builder.AddMarkupContent(35, " ");

        builder.OpenComponent<MudToggleGroup<ResultEntryFilter>>(36);
        builder.AddComponentParameter(37, "Value", Filter);
        builder.AddComponentParameter(38, "ValueChanged",
            EventCallback.Factory.Create<ResultEntryFilter>(this, OnFilterChangedInternal));
        builder.AddComponentParameter(39, "Color", Color.Primary);
        builder.AddComponentParameter(40, "CheckMark", false);
        builder.AddComponentParameter(41, "Outlined", true);
        builder.AddComponentParameter(42, "Size", Size.Small);
        builder.AddComponentParameter(43, "SelectionMode", SelectionMode.SingleSelection);
        builder.AddComponentParameter(44, "ChildContent", (RenderFragment)RenderFilterItems);
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs inside the toggle group's builder, so its sequence numbers 0 to 4 do not clash with
    /// those of BuildRenderTree.
    /// </summary>
    private void RenderFilterItems(RenderTreeBuilder builder)
    {
        AddFilterItem(builder, 0, ResultEntryFilter.Pending, "A saisir", PendingCount);
        builder.AddMarkupContent(1, " ");
        AddFilterItem(builder, 2, ResultEntryFilter.Entered, "Saisies", EnteredCount);
        builder.AddMarkupContent(3, " ");
        AddFilterItem(builder, 4, ResultEntryFilter.All, "Toutes", Total);
    }

    private static void AddFilterItem(RenderTreeBuilder builder, int sequence, ResultEntryFilter value, string label, int count)
    {
        // The region gives each call its own sequence space, so the inner numbers 0 to 3 can
        // repeat across the three calls that share one builder.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudToggleItem<ResultEntryFilter>>(0);
        builder.AddComponentParameter(1, "Value", value);
        // The bool context is ignored, so the text is the same whether or not the item is
        // selected; e.g. label "Saisies" with count 7 renders "Saisies (7)".
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment<bool>)(_ => b =>
        {
            b.AddContent(0, label);
            b.AddContent(1, " (");
            b.AddContent(2, count);
            b.AddContent(3, ")");
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private async Task OnFilterChangedInternal(ResultEntryFilter v)
    {
        // Filter is set before the callback so the toggle shows the new value even when no parent
        // handles FilterChanged.
        Filter = v;
        await FilterChanged.InvokeAsync(v);
    }

    private async Task OnGoToBoardChanged(int? v)
    {
        _goToBoard = v;
        // A cleared field (null), zero or a negative value is stored but not forwarded; e.g. 5
        // raises OnGoToBoard with 5, while 0 only updates the field.
        if (v.HasValue && v.Value > 0)
            await OnGoToBoard.InvokeAsync(v.Value);
    }
}
