/*
 * Draws the tournament's rounds as a row of clickable markers labelled R1 to TotalRounds. Each
 * marker is styled done, active or pending by comparing its number with CurrentRound. Clicking a
 * marker calls OnRoundClick with that round's number.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zugzwang.SharedUI.Components;

public class RoundsTimeline : ComponentBase
{
    [Parameter] [EditorRequired] public int TotalRounds { get; set; }
    [Parameter] public int CurrentRound { get; set; }
    [Parameter] public EventCallback<int> OnRoundClick { get; set; }
    [Parameter] public bool FullWidth { get; set; } = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "rounds");
        builder.AddAttribute(2, "style", FullWidth ? "width:100%;" : "");
        // If TotalRounds is zero or negative, only the empty container is drawn.
        for (var round = 1; round <= TotalRounds; round++)
        {
            // A for loop has a single loop variable, so the copy gives each click handler its own
            // round number.
            var roundNum = round;
            // With CurrentRound 3, rounds 1–2 are done, 3 is active and 4 onward are pending. A
            // CurrentRound of 0 leaves every round pending.
            var state = roundNum < CurrentRound ? "done" : roundNum == CurrentRound ? "active" : "pending";
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "r " + state);
            builder.AddAttribute(5, "style", FullWidth ? "flex:1;" : "");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRoundClick.InvokeAsync(roundNum)));
            builder.AddMarkupContent(7, "\r\n            R");
            builder.AddContent(8, roundNum);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
