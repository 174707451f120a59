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
    private sealed partial class StaticHandlers
    {
        internal void RenderResultItems(RenderTreeBuilder __builder5)
        {
            void AddResultItem(int sequence, GameResult value, RenderFragment content)
            {
                __builder5.OpenComponent<MudSelectItem<GameResult>>(sequence);
                __builder5.AddComponentParameter(sequence + 1, "Value", value);
                __builder5.AddAttribute(sequence + 2, "ChildContent", content);
                __builder5.CloseComponent();
            }

            AddResultItem(531, GameResult.NotPlayed, __builder6 =>
            {
                __builder6.AddMarkupContent(534, "—");
            });
            __builder5.AddMarkupContent(535, "\r\n                                ");
            AddResultItem(536, GameResult.WhiteWin, __builder6 =>
            {
                __builder6.AddContent(539, "1 - 0");
            });
            __builder5.AddMarkupContent(540, "\r\n                                ");
            AddResultItem(541, GameResult.Draw, __builder6 =>
            {
                __builder6.AddMarkupContent(544, "½ - ½");
            });
            __builder5.AddMarkupContent(545, "\r\n                                ");
            AddResultItem(546, GameResult.BlackWin, __builder6 =>
            {
                __builder6.AddContent(549, "0 - 1");
            });
            __builder5.AddMarkupContent(550, "\r\n                                ");
            AddResultItem(551, GameResult.WhiteWinsByForfeit, __builder6 =>
            {
                __builder6.AddContent(554, "1 - 0 (F)");
            });
            __builder5.AddMarkupContent(555, "\r\n                                ");
            AddResultItem(556, GameResult.BlackWinsByForfeit, __builder6 =>
            {
                __builder6.AddContent(559, "0 - 1 (F)");
            });
            __builder5.AddMarkupContent(560, "\r\n                                ");
            AddResultItem(561, GameResult.DoubleForfeit, __builder6 =>
            {
                __builder6.AddContent(564, "0 - 0 (F)");
            });
        }
        internal int GetPairingNumber(TournamentRegistration r) => r.PairingNumber;
        internal bool IsPlayed(Game g) => g.Result != GameResult.NotPlayed;
        internal bool IsNotPlayed(Game g) => g.Result == GameResult.NotPlayed;
        internal IEnumerable<Game> GetGames(Round r) => r.Games;
        internal int GetRoundNumber(Round r) => r.RoundNumber;
    }

    private sealed partial class RenderContext
    {
        public List<Round> completedRounds;
        public RoundManager component;
        public int activePlayerCount;
        public int nextRoundNumber;
        public List<Round> allRounds;
        public Round? selectedRound;
        public int byeCount;
        public RenderFragment cachedByeCountContent;
        public Func<Task> cachedTaskCallback;
        public Action<string> cachedStringCallback;
        public Action<PairingSortMode> cachedSortModeCallback;
        public Func<AlphaPairingRow, bool> cachedAlphaRowFilter;
        public RenderFragment cachedContentA;
        public RenderFragment cachedContentB;
        public Action<ElementReference> cachedElementCallbackA;
        public Func<Guid, Task> cachedIdCallbackA;
        public Func<Guid, Task> cachedIdCallbackB;
        public Action<ElementReference> cachedElementCallbackB;
        public Func<Guid, Task> cachedIdCallbackC;
        public RenderFragment cachedContentC;
        public RenderFragment cachedContentD;
        public Func<TournamentRegistration, bool> cachedRegistrationFilter;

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

        internal bool IsSelectedRound (Round r) => r.RoundNumber == component._selectedRoundNumber;
        internal bool HasRequestedByeForNextRound (TournamentRegistration r) => r.RequestedByes.Contains(nextRoundNumber);

        internal void RenderRoundItems (RenderTreeBuilder __builder2)
        {
            foreach (Round rnd in allRounds)
            {
                __builder2.OpenComponent<MudSelectItem<int>>(31);
                __builder2.AddComponentParameter(32, "Value", rnd.RoundNumber);
                __builder2.AddAttribute(33, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.AddMarkupContent(34, "\r\n                        Ronde ");
                    __builder3.AddContent(35, rnd.RoundNumber);
                    __builder3.AddContent(36, " ");
                    __builder3.AddContent(37, rnd.Status == RoundStatus.Completed ? "" : rnd.Status == RoundStatus.Paired ? "(appariee)" : "(en cours)");
                }
                ));
                __builder2.CloseComponent();
            }
        }

        internal void RenderScheduledAt (RenderTreeBuilder __builder2)
        {
            __builder2.AddContent(44, selectedRound!.ScheduledAt!.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
        }

        internal void RenderStatusLabel (RenderTreeBuilder __builder2)
        {
            __builder2.AddContent(49, selectedRound!.Status == RoundStatus.Completed ? "Terminee" : selectedRound.Status == RoundStatus.Paired ? "Appariee" : "En cours");
        }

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
                __builder2.AddComponentParameter(77, "Size", (Size?)Size.Small);
                __builder2.AddComponentParameter(78, "Color", (Color?)Color.Warning);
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
        internal Task AutoGenerateSelectedRoundResults () => component.AutoGenerateResults(selectedRound!);
    }
}
