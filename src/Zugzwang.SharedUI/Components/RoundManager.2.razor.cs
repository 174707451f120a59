using Microsoft.AspNetCore.Components;
using MudBlazor;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Round manager component - handles pairing generation, result entry, and round advancement
/// </summary>
public partial class RoundManager : ComponentBase {
    private bool _processing;
    private bool _debugMode;
    private int _selectedRoundNumber;
    private bool _editingCompletedRound;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Tournament == null) return;

        // Compute round state
        var completedRounds = Tournament.Rounds
            .Where(r => r.Status == RoundStatus.Completed)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        var currentRound = Tournament.Rounds
            .FirstOrDefault(r => r.Status == RoundStatus.Pending || r.Status == RoundStatus.InProgress);

        var nextRoundNumber = completedRounds.Count + 1;
        var isComplete = Tournament.Status == TournamentStatus.Completed ||
                         (Tournament.TotalRounds > 0 && completedRounds.Count >= Tournament.TotalRounds);
        var activePlayerCount = Tournament.Registrations.Count(r => r.Status == RegistrationStatus.Active);
        var activePlayers = Tournament.Registrations
            .Where(r => r.Status == RegistrationStatus.Active)
            .OrderBy(r => r.PairingNumber)
            .ToList();

        // Header
        __builder.OpenComponent<MudBlazor.MudText>(0);
        __builder.AddComponentParameter(1, "Typo", MudBlazor.Typo.body1);
        __builder.AddComponentParameter(2, "Class", "mb-3");
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => __builder2.AddContent(5, "Ronde")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(11, "\r\n\r\n");

        // Progress bar
        __builder.OpenComponent<MudBlazor.MudProgressLinear>(12);
        __builder.AddComponentParameter(13, "Value", Tournament.TotalRounds > 0
            ? (double)completedRounds.Count / Tournament.TotalRounds * 100
            : 0);
        __builder.AddComponentParameter(14, "Color", MudBlazor.Color.Primary);
        __builder.AddComponentParameter(15, "Rounded", true);
        __builder.AddComponentParameter(16, "Size", MudBlazor.Size.Medium);
        __builder.AddComponentParameter(17, "Class", "mb-4");
        __builder.CloseComponent();

        // Round selector for historical navigation
        var allRounds = Tournament.Rounds
            .Where(r => r.Status != RoundStatus.Pending)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        if (_selectedRoundNumber == 0 && allRounds.Count > 0)
        {
            _selectedRoundNumber = currentRound?.RoundNumber ?? allRounds.Max(r => r.RoundNumber);
        }

        var selectedRound = allRounds.FirstOrDefault(r => r.RoundNumber == _selectedRoundNumber);

        // Count BYEs received
        var byeCount = activePlayers.Count(p => IsByePlayed(p, Tournament));

        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "style", "display:flex;justify-content:space-between;align-items:center;flex-wrap:wrap;gap:8px;");
        __builder.AddAttribute(20, "class", "mb-3");

        // Left side: round selector + tournament status
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "style", "display:flex;align-items:center;gap:12px;");

        if (allRounds.Count > 0 && selectedRound != null)
        {
            __builder.OpenComponent<MudBlazor.MudSelect<int>>(23);
            __builder.AddComponentParameter(24, "Value", _selectedRoundNumber);
            __builder.AddComponentParameter(25, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, OnSelectedRoundChanged));
            __builder.AddComponentParameter(26, "Label", "Ronde");
            __builder.AddComponentParameter(27, "Variant", MudBlazor.Variant.Outlined);
            __builder.AddComponentParameter(28, "Dense", true);
            __builder.AddComponentParameter(29, "Style", "max-width:180px;");
            __builder.AddAttribute(30, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                foreach (var r in allRounds)
                {
                    var roundNum = r.RoundNumber;
                    var label = r.Status == RoundStatus.Completed ? $"Ronde {roundNum} ✓" :
                                r.Status == RoundStatus.InProgress ? $"Ronde {roundNum} ●" :
                                $"Ronde {roundNum}";

                    __builder2.OpenComponent<MudBlazor.MudSelectItem<int>>(31);
                    __builder2.AddComponentParameter(32, "Value", roundNum);
                    __builder2.AddAttribute(33, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(35, label);
                    }));
                    __builder2.CloseComponent();
                }
            }));
            __builder.CloseComponent();

            if (selectedRound.ScheduledAt != null)
            {
                __builder.OpenComponent<MudBlazor.MudChip<string>>(38);
                __builder.AddComponentParameter(39, "Size", MudBlazor.Size.Small);
                __builder.AddComponentParameter(40, "Color", MudBlazor.Color.Primary);
                __builder.AddComponentParameter(41, "Variant", MudBlazor.Variant.Outlined);
                __builder.AddComponentParameter(42, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M11.99 2C6.47 2 2 6.48 2 12s4.47 10 9.99 10C17.52 22 22 17.52 22 12S17.52 2 11.99 2zM12 20c-4.42 0-8-3.58-8-8s3.58-8 8-8 8 3.58 8 8-3.58 8-8 8z\"/><path d=\"M12.5 7H11v6l5.25 3.15.75-1.23-4.5-2.67z\"/>");
                __builder.AddAttribute(43, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(43, $"Du {selectedRound.ScheduledAt.Value.ToString("dd/MM HH:mm")}");
                    if (selectedRound.ScheduledEndAt != null)
                        __builder2.AddContent(44, $" au {selectedRound.ScheduledEndAt.Value.ToString("dd/MM HH:mm")}");
                }));
                __builder.CloseComponent();
            }

            __builder.OpenComponent<MudBlazor.MudChip<string>>(45);
            __builder.AddComponentParameter(46, "Size", MudBlazor.Size.Small);
            __builder.AddComponentParameter(47, "Color", selectedRound.Status == RoundStatus.Completed ? MudBlazor.Color.Success :
                                          selectedRound.Status == RoundStatus.InProgress ? MudBlazor.Color.Warning : MudBlazor.Color.Info);
            __builder.AddAttribute(48, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(50, selectedRound.Status switch
                {
                    RoundStatus.Completed => "Terminee",
                    RoundStatus.InProgress => "En cours",
                    _ => "En attente"
                });
            }));
            __builder.CloseComponent();

            // Acceleration Chip
            bool isAcceleratedRound = IsAcceleratedRound(selectedRound.RoundNumber);
            if (isAcceleratedRound)
            {
                __builder.OpenComponent<MudBlazor.MudChip<string>>(50);
                __builder.AddComponentParameter(51, "Size", MudBlazor.Size.Small);
                __builder.AddComponentParameter(52, "Color", MudBlazor.Color.Secondary);
                __builder.AddComponentParameter(53, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20.38 8.57l-1.23 1.85a8 8 0 0 1-.22 7.58H5.07A8 8 0 0 1 15.58 6.85l1.85-1.23A10 10 0 0 0 3.35 19a2 2 0 0 0 1.72 1h13.85a2 2 0 0 0 1.74-1 10 10 0 0 0-.27-10.44zm-9.79 6.84a2 2 0 0 0 2.83 0l5.66-8.49-8.49 5.66a2 2 0 0 0 0 2.83z\"/>");
                __builder.AddAttribute(54, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
                {
                    __builder2.AddMarkupContent(55, "\r\n                    Acc.\r\n                ");
                }));
                __builder.CloseComponent();
            }
        }

        __builder.CloseElement(); // left side

        __builder.AddMarkupContent(56, "\r\n\r\n    ");

        // Right side: action buttons
        __builder.OpenElement(57, "div");
        __builder.AddAttribute(58, "style", "display:flex;align-items:center;gap:8px;flex-wrap:wrap;");

        // Action buttons — only for management
        if (CanManage && currentRound == null && !isComplete && activePlayerCount >= 2)
        {
            __builder.OpenComponent<MudBlazor.MudButton>(59);
            __builder.AddComponentParameter(60, "Variant", MudBlazor.Variant.Filled);
            __builder.AddComponentParameter(61, "Color", MudBlazor.Color.Primary);
            __builder.AddComponentParameter(62, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>");
            __builder.AddComponentParameter(63, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GeneratePairings));
            __builder.AddComponentParameter(64, "Disabled", _processing);
            __builder.AddAttribute(65, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                __builder2.AddContent(68, $"Generer la ronde {nextRoundNumber}");
                if (_processing) { __builder2.OpenComponent<MudBlazor.MudProgressCircular>(69); __builder2.AddComponentParameter(70, "Class", "ml-2"); __builder2.AddComponentParameter(71, "Size", MudBlazor.Size.Small); __builder2.AddComponentParameter(72, "Indeterminate", true); __builder2.CloseComponent(); }
            }));
            __builder.CloseComponent();
        }

        if (CanManage && currentRound == null && !isComplete && !Tournament.IsRoundRobin)
        {
            __builder.OpenComponent<MudBlazor.MudButton>(69);
            __builder.AddComponentParameter(70, "Variant", MudBlazor.Variant.Outlined);
            __builder.AddComponentParameter(71, "Color", MudBlazor.Color.Warning);
            __builder.AddComponentParameter(72, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 2v6h.01L6 8.01 10 12l-4 4 .01.01H6V22h12v-5.99h-.01L18 16l-4-4 4-3.99-.01-.01H18V2H6zm10 14.5V20H8v-3.5l4-4 4 4zm-4-5l-4-4V4h8v3.5l-4 4z\"/>");
            __builder.AddComponentParameter(73, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenByeDialog));
            __builder.AddAttribute(74, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => __builder2.AddContent(80, "BYE")));
            __builder.CloseComponent();
        }

        if (selectedRound != null)
        {
            if (CanManage && selectedRound.Status != RoundStatus.Completed)
            {
                // Completion button
                var allGamesHaveResults = selectedRound.Games.All(g => g.Result != GameResult.NotPlayed);
                var anyResultEntered = selectedRound.Games.Any(g => g.Result != GameResult.NotPlayed);

                __builder.OpenComponent<MudBlazor.MudButton>(82);
                __builder.AddComponentParameter(83, "Variant", MudBlazor.Variant.Filled);
                __builder.AddComponentParameter(84, "Color", MudBlazor.Color.Success);
                __builder.AddComponentParameter(85, "EndIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>");
                __builder.AddComponentParameter(86, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CompleteRound));
                __builder.AddComponentParameter(87, "Disabled", !allGamesHaveResults || _processing);
                __builder.AddAttribute(88, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
                {
                    __builder2.AddContent(88, @"
                    Terminer la ronde
                ");
                }));
                __builder.CloseComponent();

                // Delete round button — only if no results entered yet
                __builder.AddMarkupContent(91, "\r\n                ");
                __builder.OpenComponent<MudBlazor.MudButton>(92);
                __builder.AddComponentParameter(93, "Variant", MudBlazor.Variant.Outlined);
                __builder.AddComponentParameter(94, "Color", MudBlazor.Color.Error);
                __builder.AddComponentParameter(95, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z\"/>");
                __builder.AddComponentParameter(96, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DeleteCurrentRound));
                __builder.AddComponentParameter(97, "Disabled", anyResultEntered || _processing);
                __builder.AddAttribute(98, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
                {
                    __builder2.AddMarkupContent(99, "\r\n                    Supprimer\r\n                ");
                }));
                __builder.CloseComponent();

                // Manual pairing adjustments
                if (!Tournament.IsRoundRobin && !Tournament.IsTeamTournament)
                {
                    __builder.OpenComponent<MudBlazor.MudTooltip>(100);
                    __builder.AddComponentParameter(101, "Text", "Corriger l'appariement a la main (permuter des joueurs, inverser des couleurs, traiter un joueur non apparie)");
                    __builder.AddAttribute(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
                    {
                        __builder2.AddContent(102, @"
                    ");
                        __builder2.OpenComponent<MudBlazor.MudButton>(103);
                        __builder2.AddComponentParameter(104, "Variant", MudBlazor.Variant.Outlined);
                        __builder2.AddComponentParameter(105, "Color", MudBlazor.Color.Secondary);
                        __builder2.AddComponentParameter(106, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7.5 21L3 16.5 7.5 12 9 13.5 6 16.5h10.5v-3H18v4H6.5l3 3L7.5 21zM16.5 3L21 7.5 16.5 12 15 10.5 18 7.5H7.5v3H6v-4h11.5l-3-3L16.5 3z\"/>");
                        __builder2.AddComponentParameter(107, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenManualMatchingDialog));
                        __builder2.AddComponentParameter(108, "Disabled", anyResultEntered || _processing);
                        __builder2.AddAttribute(109, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                        {
                            __builder3.AddContent(110, @"
                        Modifier les appariements
                    ");
                        }));
                        __builder2.CloseComponent();
                    }));
                    __builder.CloseComponent();
                }

                // Debug mode button
                if (_debugMode)
                {
                    __builder.OpenComponent<MudBlazor.MudButton>(111);
                    __builder.AddComponentParameter(112, "Variant", MudBlazor.Variant.Outlined);
                    __builder.AddComponentParameter(113, "Color", MudBlazor.Color.Tertiary);
                    __builder.AddComponentParameter(114, "Size", MudBlazor.Size.Small);
                    __builder.AddComponentParameter(115, "StartIcon", "<path d=\"M0 0h24v24H0zm21.02 19c0 1.1-.9 2-2 2h-14c-1.1 0-2-.9-2-2V5c0-1.1.9-2 2-2h14c1.1 0 2 .9 2 2v14z\" fill=\"none\"/><path d=\"M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM7.5 18c-.83 0-1.5-.67-1.5-1.5S6.67 15 7.5 15s1.5.67 1.5 1.5S8.33 18 7.5 18zm0-9C6.67 9 6 8.33 6 7.5S6.67 6 7.5 6 9 6.67 9 7.5 8.33 9 7.5 9zm4.5 4.5c-.83 0-1.5-.67-1.5-1.5s.67-1.5 1.5-1.5 1.5.67 1.5 1.5-.67 1.5-1.5 1.5zm4.5 4.5c-.83 0-1.5-.67-1.5-1.5s.67-1.5 1.5-1.5 1.5.67 1.5 1.5-.67 1.5-1.5 1.5zm0-9c-.83 0-1.5-.67-1.5-1.5S15.67 6 16.5 6s1.5.67 1.5 1.5S17.33 9 16.5 9z\"/>");
                    __builder.AddComponentParameter(116, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, GenerateAutomatedResults));
                    __builder.AddComponentParameter(117, "Disabled", _processing);
                    __builder.AddAttribute(118, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
                    {
                        __builder2.AddMarkupContent(119, "\r\n                        Auto\r\n                    ");
                    }));
                    __builder.CloseComponent();
                }
            }
            else if (CanManage && !_editingCompletedRound)
            {
                // Completed round with edit permission: show Edit button
                __builder.OpenComponent<MudBlazor.MudButton>(120);
                __builder.AddComponentParameter(121, "Variant", MudBlazor.Variant.Outlined);
                __builder.AddComponentParameter(122, "Color", MudBlazor.Color.Warning);
                __builder.AddComponentParameter(123, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
                __builder.AddComponentParameter(124, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, EnterEditMode));
                __builder.AddAttribute(125, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
                {
                    __builder2.AddMarkupContent(126, "\r\n                    Modifier\r\n                ");
                }));
                __builder.CloseComponent();
            }
            else if (CanManage)
            {
                // Editing mode: show Validate and Cancel buttons
                __builder.OpenComponent<MudBlazor.MudButton>(127);
                __builder.AddComponentParameter(128, "Variant", MudBlazor.Variant.Filled);
                __builder.AddComponentParameter(129, "Color", MudBlazor.Color.Success);
                __builder.AddComponentParameter(130, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>");
                __builder.AddComponentParameter(131, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ValidateCompletedRoundEdits));
                __builder.AddComponentParameter(132, "Disabled", _processing);
                __builder.AddAttribute(133, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
                {
                    __builder2.AddMarkupContent(134, "\r\n                    Valider\r\n                ");
                }));
                __builder.CloseComponent();
                __builder.AddMarkupContent(135, "\r\n                ");
                __builder.OpenComponent<MudBlazor.MudButton>(136);
                __builder.AddComponentParameter(137, "Variant", MudBlazor.Variant.Outlined);
                __builder.AddComponentParameter(138, "Color", MudBlazor.Color.Default);
                __builder.AddComponentParameter(139, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>");
                __builder.AddComponentParameter(140, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelEditMode));
                __builder.AddAttribute(141, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
                {
                    __builder2.AddMarkupContent(142, "\r\n                    Annuler\r\n                ");
                }));
                __builder.CloseComponent();
            }
        }

        __builder.CloseElement(); // right side
        __builder.CloseElement(); // header container

        // Selected round display
        if (allRounds.Count > 0 && selectedRound != null)
        {
            __builder.OpenComponent<MudBlazor.MudPaper>(143);
            __builder.AddComponentParameter(144, "Elevation", 1);
            __builder.AddComponentParameter(145, "Class", "pa-4 mb-4");
            __builder.AddAttribute(146, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
            {
                var round = selectedRound;
                // Round header with stats
                __builder2.OpenElement(148, "div");
                __builder2.AddAttribute(149, "style", "display:flex;justify-content:space-between;align-items:center;flex-wrap:wrap;");
                __builder2.AddAttribute(150, "class", "mb-3");
                __builder2.OpenElement(151, "div");
                __builder2.AddAttribute(152, "style", "display:flex;align-items:center;gap:12px;");
                __builder2.OpenElement(153, "div");
                __builder2.OpenComponent<MudBlazor.MudText>(154);
                __builder2.AddComponentParameter(155, "Typo", MudBlazor.Typo.h6);
                __builder2.AddComponentParameter(156, "Style", "font-weight:700;");
                __builder2.AddAttribute(157, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(159, $"Ronde {round.RoundNumber}");
                }));
                __builder2.CloseComponent();
                __builder2.OpenComponent<MudBlazor.MudText>(160);
                __builder2.AddComponentParameter(161, "Typo", MudBlazor.Typo.caption);
                __builder2.AddComponentParameter(162, "Style", "color:var(--mud-palette-text-primary);");
                __builder2.AddAttribute(163, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(165, round.Games.Count);
                    __builder3.AddContent(166, " partie(s)");
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement(); // div column
                __builder2.CloseElement(); // div left side
                __builder2.AddContent(167, @"
                    ");
                __builder2.OpenElement(168, "div");
                __builder2.AddAttribute(169, "style", "display:flex;gap:8px;align-items:center;flex-wrap:wrap;");
                __builder2.OpenComponent<MudBlazor.MudChip<string>>(170);
                __builder2.AddComponentParameter(171, "Size", MudBlazor.Size.Small);
                __builder2.AddComponentParameter(172, "Color", MudBlazor.Color.Info);
                __builder2.AddComponentParameter(173, "Variant", MudBlazor.Variant.Outlined);
                __builder2.AddAttribute(174, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(176, byeCount);
                    __builder3.AddContent(177, " BYE");
                }));
                __builder2.CloseComponent();
                if (round.Games.Any(g => g.Result != GameResult.NotPlayed))
                {
                    __builder2.AddContent(178, @"
                        ");
                    __builder2.OpenComponent<MudBlazor.MudChip<string>>(179);
                    __builder2.AddComponentParameter(180, "Size", MudBlazor.Size.Small);
                    __builder2.AddComponentParameter(181, "Color", MudBlazor.Color.Success);
                    __builder2.AddComponentParameter(182, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>");
                    __builder2.AddAttribute(183, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                    {
                        var completedCount = round.Games.Count(g => g.Result != GameResult.NotPlayed);
                        __builder3.AddContent(185, completedCount);
                        __builder3.AddContent(186, "/");
                        __builder3.AddContent(187, round.Games.Count);
                        __builder3.AddContent(188, " resultats");
                    }));
                    __builder2.CloseComponent();
                }
                __builder2.CloseElement(); // div right stats

                __builder2.AddContent(189, @"
                    ");
                __builder2.OpenElement(190, "div");
                __builder2.AddAttribute(191, "style", "display:flex;gap:8px;align-items:center;");
                __builder2.OpenComponent<MudBlazor.MudProgressCircular>(192);
                __builder2.AddComponentParameter(193, "Size", MudBlazor.Size.Small);
                __builder2.AddComponentParameter(194, "Color", MudBlazor.Color.Warning);
                __builder2.AddComponentParameter(195, "Value", (double)(round.Games.Where(g => g.Result != GameResult.NotPlayed).Count() * 100 / 
                                      Math.Max(1, round.Games.Count)));
                __builder2.CloseComponent();
                __builder2.AddContent(196, @"
                    ");
                __builder2.CloseElement();

                __builder2.CloseElement(); // div header container

                // Games table
                __builder2.AddContent(197, @"
                        ");
                __builder2.OpenComponent<MudBlazor.MudTable<Game>>(198);
                __builder2.AddComponentParameter(199, "Items", round.Games);
                __builder2.AddComponentParameter(200, "Hover", true);
                __builder2.AddComponentParameter(201, "Dense", true);
                __builder2.AddComponentParameter(202, "Striped", true);
                __builder2.AddComponentParameter(203, "Class", "mb-3");
                __builder2.AddAttribute(204, "HeaderContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudBlazor.MudTh>(205);
                    __builder3.AddAttribute(206, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(208, "Table");
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(209, @"
                            ");
                    __builder3.OpenComponent<MudBlazor.MudTh>(210);
                    __builder3.AddComponentParameter(211, "Style", "text-align: left; padding-left: 4px;");
                    __builder3.AddAttribute(212, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<MudBlazor.MudStack>(213);
                        __builder4.AddComponentParameter(214, "Row", true);
                        __builder4.AddComponentParameter(215, "AlignItems", MudBlazor.AlignItems.Center);
                        __builder4.AddComponentParameter(216, "Spacing", 0);
                        __builder4.AddAttribute(217, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(219, "Blancs");
                            __builder5.OpenComponent<MudBlazor.MudIcon>(220);
                            __builder5.AddComponentParameter(221, "Icon", "");
                            __builder5.AddComponentParameter(222, "Size", MudBlazor.Size.Small);
                            __builder5.AddComponentParameter(223, "Color", MudBlazor.Color.Default);
                            __builder5.AddComponentParameter(224, "Style", "background: #222; border-radius: 50%; padding: 2px; width: 22px; height: 22px;");
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(225, @"
                            ");
                    __builder3.OpenComponent<MudBlazor.MudTh>(226);
                    __builder3.AddComponentParameter(227, "Style", "text-align: left;");
                    __builder3.AddAttribute(228, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(230, "Noirs");
                        __builder4.OpenComponent<MudBlazor.MudIcon>(231);
                        __builder4.AddComponentParameter(232, "Icon", "");
                        __builder4.AddComponentParameter(233, "Size", MudBlazor.Size.Small);
                        __builder4.AddComponentParameter(234, "Color", MudBlazor.Color.Default);
                        __builder4.AddComponentParameter(235, "Style", "background: #fff; border-radius: 50%; padding: 2px; width: 22px; height: 22px;");
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(236, @"
                            ");
                    __builder3.OpenComponent<MudBlazor.MudTh>(237);
                    __builder3.AddComponentParameter(238, "Style", "text-align: center;");
                    __builder3.AddAttribute(239, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(241, "Resultat");
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(242, @"
                            ");
                    __builder3.OpenComponent<MudBlazor.MudTh>(243);
                    __builder3.AddComponentParameter(244, "Style", "text-align: left;");
                    __builder3.AddAttribute(245, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(247, "Score");
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(248, @"
                        ");
                }));
                __builder2.AddAttribute(249, "RowTemplate", (Microsoft.AspNetCore.Components.RenderFragment<Game>)((Game game) => (__builder3) =>
                {
                    __builder3.AddContent(250, @"
                            ");
                    __builder3.OpenComponent<MudBlazor.MudTd>(251);
                    __builder3.AddComponentParameter(252, "DataLabel", "Table");
                    __builder3.AddAttribute(253, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<MudBlazor.MudText>(254);
                        __builder4.AddComponentParameter(255, "Typo", MudBlazor.Typo.body2);
                        __builder4.AddComponentParameter(256, "Style", "font-weight:700; font-size:1.1rem;");
                        __builder4.AddAttribute(257, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(258, "");
                            __builder5.AddContent(259, game.Board);
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(260, @"
                                    ");
                    __builder3.OpenComponent<MudBlazor.MudTd>(261);
                    __builder3.AddComponentParameter(262, "Style", "padding-right: 4px; white-space: nowrap;");
                    __builder3.AddComponentParameter(263, "DataLabel", "Blancs");
                    __builder3.AddAttribute(264, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<MudBlazor.MudText>(265);
                        __builder4.AddComponentParameter(266, "Typo", MudBlazor.Typo.body2);
                        __builder4.AddComponentParameter(267, "Class", "text-truncate");
                        __builder4.AddComponentParameter(268, "Style", "max-width:180px;");
                        __builder4.AddAttribute(269, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(271, game.WhiteRegistration != null ? $"{game.WhiteRegistration.Player?.FullName ?? ""} ({game.WhiteRegistration.GetTournamentElo()})" : "BYE");
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(272, @"
                                    ");
                    __builder3.OpenComponent<MudBlazor.MudTd>(273);
                    __builder3.AddComponentParameter(274, "Style", "padding-right: 8px; white-space: nowrap;");
                    __builder3.AddComponentParameter(275, "DataLabel", "Noirs");
                    __builder3.AddAttribute(276, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<MudBlazor.MudText>(277);
                        __builder4.AddComponentParameter(278, "Typo", MudBlazor.Typo.body2);
                        __builder4.AddComponentParameter(279, "Class", "text-truncate");
                        __builder4.AddComponentParameter(280, "Style", "max-width:180px;");
                        __builder4.AddAttribute(281, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(283, game.BlackRegistration != null ? $"{game.BlackRegistration.Player?.FullName ?? ""} ({game.BlackRegistration.GetTournamentElo()})" : "BYE");
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(284, @"
                                    ");
                    __builder3.OpenComponent<MudBlazor.MudTd>(285);
                    __builder3.AddComponentParameter(286, "DataLabel", "Resultat");
                    __builder3.AddComponentParameter(287, "Style", "text-align: center; white-space: nowrap; padding: 4px;");
                    __builder3.AddAttribute(288, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        if (game.IsFinished())
                        {
                            __builder4.OpenComponent<MudBlazor.MudChip<string>>(289);
                            __builder4.AddComponentParameter(290, "Size", MudBlazor.Size.Small);
                            __builder4.AddComponentParameter(291, "Color", MudBlazor.Color.Info);
                            __builder4.AddComponentParameter(292, "Variant", MudBlazor.Variant.Outlined);
                            __builder4.AddAttribute(293, "Class", "ma-0");
                            __builder4.AddAttribute(294, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 => __builder5.AddContent(296, game.GetResultDisplay())));
                            __builder4.CloseComponent();
                        }
                        else
                        {
                            ResultType currentType;
                            GameResult currentResult;
                            if (_editingCompletedRound && _editingResults.TryGetValue(game.Id, out var editedResult))
                            {
                                currentResult = editedResult;
                                currentType = editedResult == GameResult.DoubleForfeit ? ResultType.Forfeit : ResultType.Standard;
                            }
                            else if (_selectedResultTypes.TryGetValue(game.Id, out var currentSelection))
                            {
                                currentType = currentSelection;
                                currentResult = _selectedResults.GetValueOrDefault(game.Id, GameResult.NotPlayed);
                            }
                            else
                            {
                                currentType = ResultType.Standard;
                                currentResult = GameResult.NotPlayed;
                            }

                            __builder4.OpenComponent<MudBlazor.MudSelect<ResultType>>(297);
                            __builder4.AddComponentParameter(298, "Value", currentType);
                            __builder4.AddComponentParameter(299, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ResultType>(this, (ResultType v) => OnGameResultTypeChanged(game.Id, v)));
                            __builder4.AddComponentParameter(300, "Dense", true);
                            __builder4.AddComponentParameter(301, "Variant", MudBlazor.Variant.Outlined);
                            __builder4.AddComponentParameter(302, "Style", "min-width: 100px;");
                            __builder4.AddAttribute(303, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                            {
                                __builder5.OpenComponent<MudBlazor.MudSelectItem<ResultType>>(304);
                                __builder5.AddComponentParameter(305, "Value", ResultType.Standard);
                                __builder5.AddAttribute(306, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                                {
                                    __builder6.AddContent(308, "Gagne");
                                }));
                                __builder5.CloseComponent();
                                __builder5.AddContent(309, @"
                                        ");
                                __builder5.OpenComponent<MudBlazor.MudSelectItem<ResultType>>(310);
                                __builder5.AddComponentParameter(311, "Value", ResultType.Forfeit);
                                __builder5.AddAttribute(312, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder6 =>
                                {
                                    __builder6.AddContent(314, "Forfait");
                                }));
                                __builder5.CloseComponent();
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddContent(315, @"
                                        ");
                            __builder4.OpenElement(316, "div");
                            __builder4.AddAttribute(317, "style", "display:flex;justify-content:center;gap:4px;margin-top:8px;");
                            __builder4.AddContent(318, @"
                                        ");
                            __builder4.OpenComponent<MudBlazor.MudButton>(319);
                            __builder4.AddComponentParameter(320, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(currentType == ResultType.Standard && currentResult == GameResult.BlackWin ? MudBlazor.Variant.Filled : MudBlazor.Variant.Outlined));
                            __builder4.AddComponentParameter(321, "Color", MudBlazor.Color.Default);
                            __builder4.AddComponentParameter(322, "Size", MudBlazor.Size.Small);
                            __builder4.AddComponentParameter(323, "Style", "border-radius:4px;font-weight:600;font-size:0.8rem;padding:4px 8px;color:#e0e0e0;");
                            __builder4.AddComponentParameter(324, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (() =>
                            {
                                if (_editingCompletedRound) _editingResults[game.Id] = GameResult.BlackWin;
                                else { _selectedResultTypes[game.Id] = ResultType.Standard; _selectedResults[game.Id] = GameResult.BlackWin; }
                                StateHasChanged();
                            })));
                            __builder4.AddComponentParameter(325, "Disabled", currentType == ResultType.Forfeit);
                            __builder4.AddAttribute(326, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                            {
                                __builder5.AddContent(328, "NOIR");
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddContent(329, @"
                                        ");
                            __builder4.OpenComponent<MudBlazor.MudButton>(330);
                            __builder4.AddComponentParameter(331, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(currentType == ResultType.Standard && currentResult == GameResult.Draw ? MudBlazor.Variant.Filled : MudBlazor.Variant.Outlined));
                            __builder4.AddComponentParameter(332, "Color", MudBlazor.Color.Default);
                            __builder4.AddComponentParameter(333, "Size", MudBlazor.Size.Small);
                            __builder4.AddComponentParameter(334, "Style", "border-radius:4px;font-weight:600;font-size:0.8rem;padding:4px 8px;color:#e0e0e0;");
                            __builder4.AddComponentParameter(335, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (() =>
                            {
                                if (_editingCompletedRound) _editingResults[game.Id] = GameResult.Draw;
                                else { _selectedResultTypes[game.Id] = ResultType.Standard; _selectedResults[game.Id] = GameResult.Draw; }
                                StateHasChanged();
                            })));
                            __builder4.AddComponentParameter(336, "Disabled", currentType == ResultType.Forfeit);
                            __builder4.AddAttribute(337, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                            {
                                __builder5.AddContent(339, "1/2");
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddContent(340, @"
                                        ");
                            __builder4.OpenComponent<MudBlazor.MudButton>(341);
                            __builder4.AddComponentParameter(342, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(currentType == ResultType.Standard && currentResult == GameResult.WhiteWin ? MudBlazor.Variant.Filled : MudBlazor.Variant.Outlined));
                            __builder4.AddComponentParameter(343, "Color", MudBlazor.Color.Default);
                            __builder4.AddComponentParameter(344, "Size", MudBlazor.Size.Small);
                            __builder4.AddComponentParameter(345, "Style", "border-radius:4px;font-weight:600;font-size:0.8rem;padding:4px 8px;color:#e0e0e0;");
                            __builder4.AddComponentParameter(346, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (() =>
                            {
                                if (_editingCompletedRound) _editingResults[game.Id] = GameResult.WhiteWin;
                                else { _selectedResultTypes[game.Id] = ResultType.Standard; _selectedResults[game.Id] = GameResult.WhiteWin; }
                                StateHasChanged();
                            })));
                            __builder4.AddComponentParameter(347, "Disabled", currentType == ResultType.Forfeit);
                            __builder4.AddAttribute(348, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                            {
                                __builder5.AddContent(350, "BLANC");
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddContent(351, @"
                                    ");
                            __builder4.CloseElement();
                        }
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(352, @"
                                    ");
                    __builder3.OpenComponent<MudBlazor.MudTd>(353);
                    __builder3.AddComponentParameter(354, "Style", "text-align: left; padding-left: 8px; white-space: nowrap;");
                    __builder3.AddAttribute(355, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        if (game.IsFinished())
                        {
                            __builder4.OpenComponent<MudBlazor.MudText>(356);
                            __builder4.AddComponentParameter(357, "Typo", MudBlazor.Typo.body2);
                            __builder4.AddComponentParameter(358, "Class", "font-semibold");
                            __builder4.AddAttribute(359, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                            {
                                __builder5.AddContent(361, game.GetScoreDisplay());
                            }));
                            __builder4.CloseComponent();
                        }
                        else
                        {
                            GameResult currentResult = _editingCompletedRound && _editingResults.TryGetValue(game.Id, out var r) ? r : GetCurrentResultForGame(game.Id);
                            
                            if (currentResult != GameResult.NotPlayed && currentResult != GameResult.DoubleForfeit)
                            {
                                __builder4.OpenComponent<MudBlazor.MudText>(362);
                                __builder4.AddComponentParameter(363, "Typo", MudBlazor.Typo.body2);
                                __builder4.AddComponentParameter(364, "Class", "font-semibold");
                                __builder4.AddAttribute(365, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                                {
                                    __builder5.AddContent(367, currentResult switch {
                                        GameResult.WhiteWin => "1 - 0",
                                        GameResult.Draw => "0.5 - 0.5",
                                        GameResult.BlackWin => "0 - 1",
                                        _ => "0 - 0"
                                    });
                                }));
                                __builder4.CloseComponent();
                            }
                            else if (currentResult == GameResult.DoubleForfeit)
                            {
                                __builder4.OpenComponent<MudBlazor.MudText>(368);
                                __builder4.AddComponentParameter(369, "Typo", MudBlazor.Typo.body2);
                                __builder4.AddComponentParameter(370, "Class", "font-semibold");
                                __builder4.AddAttribute(371, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                                {
                                    __builder5.AddContent(373, "Forfeit");
                                }));
                                __builder4.CloseComponent();
                            }
                            else
                            {
                                __builder4.OpenComponent<MudBlazor.MudChip<string>>(374);
                                __builder4.AddComponentParameter(375, "Size", MudBlazor.Size.Small);
                                __builder4.AddComponentParameter(376, "Color", MudBlazor.Color.Default);
                                __builder4.AddComponentParameter(377, "Variant", MudBlazor.Variant.Outlined);
                                __builder4.AddAttribute(378, "Class", "ma-0");
                                __builder4.AddAttribute(379, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder5 =>
                                {
                                    __builder5.AddContent(381, "En cours");
                                }));
                                __builder4.CloseComponent();
                            }
                        }
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddContent(382, @"
                                        ");
                }));
                __builder2.CloseComponent();
                __builder2.AddContent(383, @"
                        ");

                // Mobile progress
                if (round.Games.Count(g => g.Result != GameResult.NotPlayed) < round.Games.Count)
                {
                    __builder2.AddContent(384, @"
                            ");
                    __builder2.OpenElement(385, "div");
                    __builder2.AddAttribute(386, "class", "d-block d-lg-none mt-3");
                    __builder2.OpenComponent<MudBlazor.MudText>(387);
                    __builder2.AddComponentParameter(388, "Align", MudBlazor.Align.Center);
                    __builder2.AddComponentParameter(389, "Style", "font-weight:700;");
                    __builder2.AddAttribute(390, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                    {
                        __builder3.OpenComponent<MudBlazor.MudIcon>(392);
                        __builder3.AddComponentParameter(393, "Icon", "fas fa-info-circle");
                        __builder3.CloseComponent();
                        __builder3.AddContent(394, " ");
                        __builder3.AddContent(395, round.Games.Count(g => g.Result != GameResult.NotPlayed));
                        __builder3.AddContent(396, " sur ");
                        __builder3.AddContent(397, round.Games.Count);
                        __builder3.AddContent(398, " parties ont un resultat");
                    }));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }
            }));
            __builder.CloseComponent();
        }

        // Completion status
        if (currentRound == null && isComplete)
        {
            __builder.OpenComponent<MudBlazor.MudAlert>(603);
            __builder.AddComponentParameter(604, "Severity", MudBlazor.Severity.Success);
            __builder.AddComponentParameter(605, "Class", "mb-4");
            __builder.AddAttribute(606, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 => __builder2.AddContent(405, "Tournoi termine")));
            __builder.CloseComponent();
        }
    }
}
