/*
 * Draws a year-by-month heatmap of games played as an SVG string. OnParametersSet adds up
 * GamesPlayed for each (year, month) pair. It also records the highest monthly total, the overall
 * total, and the distinct years, newest first. BuildSvg reads that state, so it only reflects the
 * latest parameters once OnParametersSet has run. LevelFor scales each cell's count against the
 * highest total, and ColorFor turns that level into a fill.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Text;

namespace Zugzwang.SharedUI.Components;

public partial class PlayerActivityHeatmap : ComponentBase
{
    [Parameter, EditorRequired]
    public IReadOnlyList<MonthActivity> Activities { get; set; } = Array.Empty<MonthActivity>();

    public sealed record MonthActivity(DateOnly TournamentDate, int GamesPlayed);

    private sealed record Cell(int Year, int Month, int Value);

    private Dictionary<(int Year, int Month), int> _cells = new();
    private int _maxValue;
    private int _totalGames;
    private List<int> _years = new();

    private const int s_cellSize = 18;
    private const int s_cellGap = 3;
    private const int s_yearLabelW = 38;
    private const int s_monthLabelH = 18;
    private const int s_chartH = 23;

    private static readonly string[] s_monthLabels = ["J", "F", "M", "A", "M", "J", "J", "A", "S", "O", "N", "D"];
    private static readonly string[] s_monthsFull = ["janvier", "fevrier", "mars", "avril", "mai", "juin", "juillet", "aout", "septembre", "octobre", "novembre", "decembre"];

    protected override void OnParametersSet()
    {
        var grouped = Activities
            .GroupBy(a => (a.TournamentDate.Year, a.TournamentDate.Month))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.GamesPlayed));

        _cells = grouped;
        // DefaultIfEmpty(0) stops Max from throwing when Activities is empty, which leaves
        // _maxValue at 0.
        _maxValue = grouped.Values.DefaultIfEmpty(0).Max();
        _totalGames = grouped.Values.Sum();
        _years = grouped.Keys
            .Select(k => k.Year)
            .Distinct()
            .OrderByDescending(y => y)
            .ToList();
    }

    /// <summary>
    /// Level 0 uses the surface colour and levels 1 to 3 each have their own fill; level 4, like
    /// any other value, falls to the default arm.
    /// </summary>
    private string ColorFor(int level) => level switch
    {
        0 => "var(--zg-surface-3)",
        1 => "#c5dbcd",
        2 => "#7eb098",
        3 => "var(--zg-forest-3)",
        _ => "var(--zg-forest)",
    };

    private int LevelFor(int value)
    {
        // Zero counts, and grids where every month is zero, stay at level 0. With a maximum of 10,
        // a value of 3 gives a ratio of 0.3 and level 2, while 7 gives 0.7 and level 4.
        if (value <= 0 || _maxValue <= 0) return 0;
        var ratio = (double)value / _maxValue;
        return ratio switch { < 0.2 => 1, < 0.4 => 2, < 0.7 => 3, _ => 4 };
    }

    private string BuildSvg()
    {
        // Width is the year-label column plus twelve cell steps and a 4 px margin: 38 + 12 × 21 +
        // 4 = 294.
        var width = s_yearLabelW + 12 * (s_cellSize + s_cellGap) + 4;
        var height = s_monthLabelH + _years.Count * (s_cellSize + s_cellGap) + 4;

        var sb = new StringBuilder(2048);
        sb.Append($"<svg viewBox=\"0 0 {width} {height}\" style=\"width:100%;max-width:{width}px;height:auto;display:block;\">");

        // Month labels
        for (var m = 0; m < 12; m++)
        {
            var lx = s_yearLabelW + m * (s_cellSize + s_cellGap) + s_cellSize / 2;
            sb.Append($"<text x=\"{lx}\" y=\"{14}\" font-size=\"10\" fill=\"var(--zg-ink-mute)\" text-anchor=\"middle\" font-family=\"var(--zg-font-mono)\">{s_monthLabels[m]}</text>");
        }

        // Year rows
        for (var yi = 0; yi < _years.Count; yi++)
        {
            var year = _years[yi];
            // Rows start 4 px below the month-label band, so the first row sits at y 22 and each
            // later row 21 lower.
            var ry = s_monthLabelH + 4 + yi * (s_cellSize + s_cellGap);

            sb.Append($"<text x=\"{32}\" y=\"{ry + s_cellSize - 4}\" font-size=\"11\" fill=\"var(--zg-ink-mute)\" text-anchor=\"end\" font-family=\"var(--zg-font-mono)\">{year}</text>");

            for (int m = 1; m <= 12; m++)
            {
                // A month with no entry in the grouped dictionary is drawn as a cell with count 0.
                var count = _cells.TryGetValue((year, m), out var v) ? v : 0;
                var level = LevelFor(count);
                var fill = ColorFor(level);
                var x = s_yearLabelW + (m - 1) * (s_cellSize + s_cellGap);
                sb.Append($"<rect x=\"{x}\" y=\"{ry}\" width=\"{s_cellSize}\" height=\"{s_cellSize}\" rx=\"3\" ry=\"3\" fill=\"{fill}\" stroke=\"var(--zg-border-2)\" stroke-width=\"0.5\">");
                // Only months with games get a hover title, and "s" is added when the count is
                // above one.
                if (count > 0)
                    sb.Append($"<title>{count} partie{(count > 1 ? "s" : "")} en {s_monthsFull[m - 1]} {year}</title>");
                sb.Append("</rect>");
            }
        }

        sb.Append("</svg>");
        return sb.ToString();
    }
}
