/*
 * Renders a federation code as a flag icon when FlagHelper reports a flag for it, with the code
 * shown in a tooltip; otherwise it renders the code as small plain text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Zugzwang.SharedUI.Helpers;

namespace Zugzwang.SharedUI.Components;

public class FlagCell : ComponentBase
{
    [Parameter] public string? Federation { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (FlagHelper.HasFlag(Federation))
        {
            builder.OpenComponent<MudTooltip>(0);
            builder.AddComponentParameter(1, "Text", Federation);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(0, "span");
                // The class is "fi fi-" followed by the two-letter code that FlagHelper maps the
                // federation to.
                content.AddAttribute(1, "class", "fi fi-" + FlagHelper.GetIso2(Federation));
                content.AddAttribute(2, "style", "font-size:1.15rem;border-radius:2px;vertical-align:middle;");
                content.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "style", "font-size:0.8rem;");
            // A null federation prints as empty text in this branch.
            builder.AddContent(5, Federation ?? "");
            builder.CloseElement();
        }
    }
}
