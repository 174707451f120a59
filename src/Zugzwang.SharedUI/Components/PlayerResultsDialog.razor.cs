/*
 * Shows one player's results across a tournament's completed rounds in a MudBlazor dialog.
 * OnInitialized runs once: it finds the player's registration and walks the completed rounds in
 * round-number order. For each round it adds one PlayerRoundResult row, either for a bye or for
 * the game the player took part in, carrying a running score, the opponent's Elo and rank, and an
 * Elo delta for that game. It then derives a performance figure from the games actually played.
 * BuildRenderTree gives MudDialog three fragments: a title, a content table with a summary line,
 * and a close button. All three only read the fields filled during initialization.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Domain.PairingEngine;

namespace Zugzwang.SharedUI.Components;

public class PlayerResultsDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing dialog through a cascade, so it is set before any click can reach
    /// Close.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public Tournament Tournament { get; set; } = null!;
    [Parameter] public Guid RegistrationId { get; set; }
    [Parameter] public List<Round> CompletedRounds { get; set; } = [];
    /// <summary>
    /// Maps registration ids to current ranks; an id that is absent yields 0, and a row with rank 0
    /// shows no rank prefix.
    /// </summary>
    [Parameter] public Dictionary<Guid, int> RankLookup { get; set; } = [];

    /// <summary>
    /// Stays null when RegistrationId matches no registration; the title then shows "?" and the
    /// content shows the empty message, because no rows are built.
    /// </summary>
    private TournamentRegistration? _reg;
    private List<PlayerRoundResult> _results = [];
    /// <summary>
    /// The summary shows the performance line only when this holds a value.
    /// </summary>
    private int? _performance;

    /// <summary>
    /// Each fragment uses its own range of sequence numbers: 1–25 for the title, 26–157 for the
    /// content and 158–164 for the actions. These numbers must stay unique and constant between
    /// renders for diffing to work, so new elements need unused numbers rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(26, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(158, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display:flex;align-items:center;gap:12px;");

        // The title badge appears only for players registered with a FIDE title.
        if (_reg is not null && _reg.TitleAtRegistration != FideTitle.None)
        {
            builder.OpenComponent<MudText>(4);
            builder.AddComponentParameter(5, "Typo", Typo.h6);
            builder.AddComponentParameter(6, "Color", Color.Primary);
            builder.AddComponentParameter(7, "Style", "font-weight:700;");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(b => b.AddContent(9, _reg.TitleAtRegistration)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudText>(10);
        builder.AddComponentParameter(11, "Typo", Typo.h6);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(13, _reg?.Player?.FullName ?? "?")));
        builder.CloseComponent();

        // The comparison on a nullable int is false for null, so the chip is skipped both without
        // a registration and for an unrated player whose Elo is 0.
        if (_reg?.GetTournamentElo() > 0)
        {
            builder.OpenComponent<MudChip<string>>(14);
            builder.AddComponentParameter(15, "Size", Size.Small);
            builder.AddComponentParameter(16, "Color", Color.Default);
            builder.AddComponentParameter(17, "Variant", Variant.Outlined);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(19, "Elo ");
                b.AddContent(20, _reg.GetTournamentElo());
            }));
            builder.CloseComponent();
        }

        // The null-or-empty check also proves _reg and Player are non-null for the lambda below.
        if (!string.IsNullOrEmpty(_reg?.Player?.Club))
        {
            builder.OpenComponent<MudText>(21);
            builder.AddComponentParameter(22, "Typo", Typo.body2);
            builder.AddComponentParameter(23, "Color", Color.Secondary);
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(25, _reg.Player.Club)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // The list is empty when the registration is missing or when the player had neither a game
        // nor a bye in any completed round. Returning early here also keeps _results.Last() below
        // from throwing on an empty list.
        if (_results.Count == 0)
        {
            builder.OpenComponent<MudText>(27);
            builder.AddComponentParameter(28, "Color", Color.Secondary);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(b => b.AddContent(30, "Aucune partie enregistree.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudTable<PlayerRoundResult>>(31);
        builder.AddComponentParameter(32, "Items", _results);
        builder.AddComponentParameter(33, "Dense", true);
        builder.AddComponentParameter(34, "Hover", true);
        builder.AddComponentParameter(35, "Striped", true);
        builder.AddComponentParameter(36, "Elevation", 0);
        builder.AddAttribute(37, "HeaderContent", (RenderFragment)RenderHeader);
        builder.AddAttribute(76, "RowTemplate", (RenderFragment<PlayerRoundResult>)(row => b => RenderRow(b, row)));
        builder.CloseComponent();

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "style", "display:flex;gap:24px;margin-top:12px;padding:8px 4px;");

        builder.OpenComponent<MudText>(130);
        builder.AddComponentParameter(131, "Typo", Typo.body1);
        builder.AddAttribute(132, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(133, "strong");
            b.AddContent(134, "Score : ");
            // The last row holds the final running total, because rows were added in ascending
            // round order.
            b.AddContent(135, _results.Last().CumulativeScore.ToString("0.#"));
            b.CloseElement();
            b.AddContent(136, " / ");
            // The denominator counts every completed round, including rounds where the player had
            // no game and no bye. For example, three rounds with one absence and two wins show "2
            // / 3".
            b.AddContent(137, CompletedRounds.Count);
        }));
        builder.CloseComponent();

        if (_performance.HasValue)
        {
            builder.OpenComponent<MudText>(138);
            builder.AddComponentParameter(139, "Typo", Typo.body2);
            builder.AddComponentParameter(140, "Color", Color.Secondary);
            builder.AddAttribute(141, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(142, "Perf : ");
                b.OpenElement(143, "strong");
                b.AddContent(144, _performance);
                b.CloseElement();
            }));
            builder.CloseComponent();
        }

        // The per-round deltas are summed before rounding, and any total within ±0.05 is treated
        // as no change. For example, +3.24 and −3.2 sum to 0.04, which rounds to 0.0, so no signed
        // value is shown.
        var totalDelta = Math.Round(_results.Sum(r => r.DeltaElo), 1);
        if (Math.Abs(totalDelta) >= 0.05)
        {
            builder.OpenComponent<MudText>(145);
            builder.AddComponentParameter(146, "Typo", Typo.body2);
            builder.AddComponentParameter(147, "Style", "color:" + (totalDelta > 0 ? "#2e7d32" : "#d32f2f") + ";");
            builder.AddAttribute(148, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(149, "ΔElo : ");
                b.OpenElement(150, "strong");
                // The section format always shows a sign, and the invariant culture keeps '.' as
                // the decimal separator: 12.3 becomes "+12.3" and −4 becomes "-4.0".
                b.AddContent(151, totalDelta.ToString("+0.0;-0.0", CultureInfo.InvariantCulture));
                b.CloseElement();
            }));
            builder.CloseComponent();
        }
        else if (_reg?.GetTournamentElo() > 0)
        {
            builder.OpenComponent<MudText>(152);
            builder.AddComponentParameter(153, "Typo", Typo.body2);
            builder.AddComponentParameter(154, "Style", "color:#757575;");
            builder.AddAttribute(155, "ChildContent", (RenderFragment)(b =>
            {
                b.AddContent(156, "ΔElo : ");
                b.AddMarkupContent(157, "<strong>—</strong>");
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private static void RenderHeader(RenderTreeBuilder builder)
    {
        // AddHeaderCell uses sequence through sequence+3, so starting values must stay at least 4
        // apart. The gap from 48 to 52 is exactly 4.
        AddHeaderCell(builder, 38, "width:40px;text-align:center", "R#");
        AddHeaderCell(builder, 43, "width:65px;text-align:center", "Couleur");
        AddHeaderCell(builder, 48, null, "Adversaire");
        AddHeaderCell(builder, 52, "width:40px;text-align:center", "Elo");
        AddHeaderCell(builder, 57, "width:80px;text-align:center", "Résultat");
        AddHeaderCell(builder, 62, "width:40px;text-align:center", "Pts");
        AddHeaderCell(builder, 67, "width:55px;text-align:center", "Total");
        AddHeaderCell(builder, 72, "width:50px;text-align:center", "ΔElo");
    }

    /// <summary>
    /// Passing a null style leaves the Style parameter unset instead of sending an empty one.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int sequence, string? style, string text)
    {
        builder.OpenComponent<MudTh>(sequence);
        if (style is not null)
            builder.AddComponentParameter(sequence + 1, "Style", style);
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(b => b.AddContent(sequence + 3, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each row reuses sequence numbers 77–127; this is valid because every row renders inside its
    /// own RowTemplate fragment.
    /// </summary>
    private static void RenderRow(RenderTreeBuilder builder, PlayerRoundResult row)
    {
        builder.OpenComponent<MudTd>(77);
        builder.AddComponentParameter(78, "Style", "text-align:center");
        builder.AddAttribute(79, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(80, "strong");
            b.AddContent(81, row.RoundNumber);
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(83);
        builder.AddComponentParameter(84, "Style", "text-align:center;");
        builder.AddAttribute(85, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(86, "span");
            b.AddAttribute(87, "style", "font-size:0.78rem;" + GetColorStyle(row.ColorLabel));
            b.AddContent(88, row.ColorLabel);
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(90);
        builder.AddAttribute(91, "ChildContent", (RenderFragment)(b =>
        {
            // Rank 0 means the opponent is not in RankLookup, and bye rows also carry 0, so the
            // "5. " style prefix appears only for known ranks.
            if (row.OpponentRank > 0)
            {
                b.OpenElement(92, "span");
                b.AddAttribute(93, "style", "color:var(--mud-palette-text-secondary);font-size:0.8rem;");
                b.AddContent(94, row.OpponentRank);
                b.AddContent(95, ".");
                b.CloseElement();
                b.AddContent(96, " ");
            }
            b.OpenElement(97, "strong");
            b.AddContent(98, row.OpponentName);
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(100);
        builder.AddComponentParameter(101, "Style", "text-align:center;color:var(--mud-palette-text-secondary);font-size:0.85rem;");
        builder.AddAttribute(102, "ChildContent", (RenderFragment)(b =>
            b.AddContent(103, row.OpponentElo > 0 ? row.OpponentElo.ToString() : "-")));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(105);
        // The Result and Pts cells share one color, chosen from the points scored and the bye
        // flag.
        builder.AddComponentParameter(106, "Style", "text-align:center;font-weight:700;" + GetResultStyle(row.PointsScored, row.IsBye));
        builder.AddAttribute(107, "ChildContent", (RenderFragment)(b => b.AddContent(108, row.ResultDisplay)));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(110);
        builder.AddComponentParameter(111, "Style", "text-align:center;font-weight:600;" + GetResultStyle(row.PointsScored, row.IsBye));
        builder.AddAttribute(112, "ChildContent", (RenderFragment)(b => b.AddContent(113, FormatPoints(row.PointsScored))));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(115);
        builder.AddComponentParameter(116, "Style", "text-align:center;");
        builder.AddAttribute(117, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenElement(118, "strong");
            b.AddContent(119, row.CumulativeScore.ToString("0.#"));
            b.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudTd>(121);
        builder.AddComponentParameter(122, "Style", "text-align:center;");
        builder.AddAttribute(123, "ChildContent", (RenderFragment)(b =>
        {
            // Each row rounds its own delta with the same ±0.05 threshold as the total. Because
            // the total rounds the raw sum, the visible row values may not add up exactly to it.
            var delta = Math.Round(row.DeltaElo, 1);
            if (Math.Abs(delta) < 0.05)
            {
                b.AddMarkupContent(124, "<span style=\"color:#757575;\">—</span>");
                return;
            }
            b.OpenElement(125, "span");
            b.AddAttribute(126, "style", "color:" + (delta > 0 ? "#2e7d32" : "#d32f2f") + ";");
            b.AddContent(127, delta.ToString("+0.0;-0.0", CultureInfo.InvariantCulture));
            b.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(159);
        builder.AddComponentParameter(160, "Variant", Variant.Filled);
        builder.AddComponentParameter(161, "Color", Color.Primary);
        builder.AddComponentParameter(162, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(163, "ChildContent", (RenderFragment)(b => b.AddContent(164, "Fermer")));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Every later step depends on this lookup; when it fails, the method leaves _results empty
        // and _performance unset.
        _reg = Tournament.Registrations.FirstOrDefault(r => r.Id == RegistrationId);
        if (_reg is null) return;

        // Labels French — cohérent avec Tournament.Language
        var isFrench = Tournament.Language == TournamentLanguage.French;
        var whiteLabel = isFrench ? "Blancs" : "White";
        var blackLabel = isFrench ? "Noirs" : "Black";

        // A decimal keeps half points exact, so running totals such as 2.5 compare and format
        // without drift.
        decimal cumulativeScore = 0;
        int realPlayCount = 0;
        var opponentEloValues = new List<int>();

        // Sorting makes the running score and the final Last() correct whatever order
        // CompletedRounds arrives in.
        foreach (var round in CompletedRounds.OrderBy(r => r.RoundNumber))
        {
            // Exempt / bye case
            if (round.ByeRegistrationId == RegistrationId)
            {
                // A bye adds a full point to the running score. It does not increase realPlayCount
                // or add an opponent Elo, so it stays out of the performance calculation.
                cumulativeScore += 1m;
                _results.Add(new PlayerRoundResult
                {
                    RoundNumber = round.RoundNumber,
                    ColorLabel = "EXE",
                    OpponentName = "—",
                    OpponentElo = 0,
                    OpponentRank = 0,
                    ResultDisplay = "Exempt",
                    PointsScored = 1m,
                    CumulativeScore = cumulativeScore,
                    IsBye = true,
                    DeltaElo = 0
                });
                // Skipping ahead means a game listed for the player in a bye round is never read.
                continue;
            }

            var game = round.Games.FirstOrDefault(g =>
                g.WhiteRegistrationId == RegistrationId ||
                g.BlackRegistrationId == RegistrationId);
            // A round with neither a bye nor a game produces no row, but it still counts in the "/
            // rounds" denominator.
            if (game is null) continue;

            var isWhite = game.WhiteRegistrationId == RegistrationId;
            var oppRegId = isWhite ? game.BlackRegistrationId : game.WhiteRegistrationId;
            var opp = Tournament.Registrations.FirstOrDefault(r => r.Id == oppRegId);
            // The score comes from the player's side of the game, and forfeit games increase
            // realPlayCount like any other game.
            var score = isWhite ? game.WhiteScore : game.BlackScore;

            cumulativeScore += score;
            realPlayCount++;

            var oppElo = opp?.GetTournamentElo() ?? 0;
            // Only rated opponents go into the Elo list, while the point total and game count
            // passed to the calculator include games against unrated opponents.
            if (oppElo > 0) opponentEloValues.Add(oppElo);

            // An opponent Elo of 0 is passed through as is when the opponent is unrated or
            // missing.
            var deltaElo = EloCalculator.CalculateSingle(_reg.GetTournamentElo(), oppElo, score);

            _results.Add(new PlayerRoundResult
            {
                RoundNumber = round.RoundNumber,
                ColorLabel = isWhite ? whiteLabel : blackLabel,
                OpponentName = opp?.Player?.FullName ?? "?",
                OpponentElo = oppElo,
                OpponentRank = RankLookup.GetValueOrDefault(oppRegId, 0),
                ResultDisplay = FormatGameResult(game.Result, isWhite),
                PointsScored = score,
                CumulativeScore = cumulativeScore,
                IsBye = false,
                DeltaElo = deltaElo
            });
        }

        // Summing the non-bye rows gives the same total as the game scores alone. For example, a
        // bye, a win and a draw give 1.5 points over 2 games.
        _performance = PerformanceCalculator.Calculate(_results.Where(r => !r.IsBye).Sum(r => r.PointsScored), realPlayCount, opponentEloValues);
    }

    /// <summary>
    /// Results are shown from the player's point of view, with their own score first: a Black
    /// player winning a BlackWin game sees "1-0". Values not listed fall back to a dash.
    /// </summary>
    private static string FormatGameResult(GameResult result, bool isWhite) => result switch
    {
        GameResult.WhiteWin => isWhite ? "1-0" : "0-1",
        GameResult.BlackWin => isWhite ? "0-1" : "1-0",
        GameResult.Draw => "½-½",
        GameResult.WhiteWinsByForfeit => isWhite ? "1-0 (F)" : "0-1 (F)",
        GameResult.BlackWinsByForfeit => isWhite ? "0-1 (F)" : "1-0 (F)",
        GameResult.DoubleForfeit => "0-0 (F)",
        _ => "—"
    };

    /// <summary>
    /// Only exactly 1 and 0.5 get their own labels; any other value, including 0, shows "+0". A
    /// bye's 1 point shows "+1".
    /// </summary>
    private static string FormatPoints(decimal pts) => pts switch
    {
        1m => "+1",
        0.5m => "+½",
        _ => "+0"
    };

    /// <summary>
    /// The bye check comes first, so a bye's full point gets the neutral color instead of the win
    /// color.
    /// </summary>
    private static string GetResultStyle(decimal pts, bool isBye) =>
        isBye ? "color:#757575;" :
        pts == 1m ? "color:#2e7d32;" :
        pts == 0.5m ? "color:#1565c0;" : "color:#d32f2f;";

    /// <summary>
    /// The "EXE" string must match the ColorLabel set for bye rows in OnInitialized for those rows
    /// to get the neutral color.
    /// </summary>
    private static string GetColorStyle(string colorLabel) =>
        colorLabel == "EXE"
            ? "color:#757575;font-weight:600;"
            : "font-weight:600;";

    /// <summary>
    /// One immutable table row, filled once during initialization and read only while rendering.
    /// </summary>
    private record PlayerRoundResult
    {
        public int RoundNumber { get; init; }
        public string ColorLabel { get; init; } = "";
        public string OpponentName { get; init; } = "";
        public int OpponentElo { get; init; }
        public int OpponentRank { get; init; }
        public string ResultDisplay { get; init; } = "";
        public decimal PointsScored { get; init; }
        public decimal CumulativeScore { get; init; }
        public bool IsBye { get; init; }
        public double DeltaElo { get; init; }
    }

    /// <summary>
    /// Closes the dialog without returning a result to the caller.
    /// </summary>
    private void Close() => MudDialog.Close();
}
