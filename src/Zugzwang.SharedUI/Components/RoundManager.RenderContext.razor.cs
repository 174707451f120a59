using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Helpers;
using Zugzwang.SharedUI.Enums;

namespace Zugzwang.SharedUI.Components;

public partial class RoundManager : ComponentBase
{
    private sealed partial class RenderContext
    {
        public List<Round> completedRounds;
        public RoundManager component;
        public int activePlayerCount;
        public int nextRoundNumber;
        public Round? selectedRound;
        public int byeCount;
        public RenderFragment cachedByeCountContent;

        public RenderContext ()
        {
        }

        internal void RenderProgress (RenderTreeBuilder __builder2)
        {
            __builder2.AddMarkupContent(4, "\r\n    Progression : ");
            __builder2.AddContent(5, completedRounds.Count);
            __builder2.AddContent(6, " / ");
            __builder2.AddContent(7, component.Tournament.TotalRounds > 0 ? component.Tournament.TotalRounds.ToString() : "?");
            __builder2.AddMarkupContent(8, " rondes terminees\r\n    &nbsp;|&nbsp; ");
            __builder2.AddContent(9, activePlayerCount);
            __builder2.AddMarkupContent(10, " joueurs actifs\r\n");
        }

        internal bool HasRequestedByeForNextRound (TournamentRegistration r) => r.RequestedByes.Contains(nextRoundNumber);

        internal void RenderGenerateButtonLabel (RenderTreeBuilder __builder2)
        {
            if (component.Tournament.IsRoundRobin)
            {
                __builder2.AddContent(66, "Generer toutes les rondes");
            }
            else
            {
                __builder2.AddContent(67, "Ronde ");
                __builder2.AddContent(68, nextRoundNumber);
            }
        }

        internal void RenderByeTabLabel (RenderTreeBuilder __builder2)
        {
            __builder2.AddMarkupContent(75, "\r\n                BYE ");
            if (byeCount > 0)
            {
                __builder2.OpenComponent<MudChip<string>>(76);
                __builder2.AddComponentParameter(77, "Size", Size.Small);
                __builder2.AddComponentParameter(78, "Color", Color.Warning);
                __builder2.AddComponentParameter(79, "Class", "ml-1");
                __builder2.AddAttribute(80, "ChildContent", cachedByeCountContent ?? (cachedByeCountContent = RenderByeCount
                ));
                __builder2.CloseComponent();
            }
        }

        internal void RenderByeCount (RenderTreeBuilder __builder3)
        {
            __builder3.AddContent(81, byeCount);
        }

        internal Task CompleteSelectedRound () => component.CompleteRound(selectedRound!);

        internal void RenderCompleteButtonLabel (RenderTreeBuilder __builder2)
        {
            __builder2.AddMarkupContent(89, "\r\n                    Cloturer R");
            __builder2.AddContent(90, selectedRound!.RoundNumber);
        }

        internal Task DeleteSelectedRound () => component.DeleteCurrentRound(selectedRound!);
        internal Task OpenSelectedRoundPairing () => component.OpenManualPairing(selectedRound!);
        internal Task AutoGenerateSelectedRoundResults () => component.AutoResultsAsync(selectedRound!);
    }
}
