/*
 * Turns a list of dated Elo results into an SVG line chart card, with one coloured series per
 * tournament type. Whenever parameters are set, BuildChart filters, groups and sorts the points,
 * works out padded Elo and date bounds, and scales each point into the fixed viewBox. It stores
 * the result in three fields: the series, the grid lines and the year ticks. BuildRenderTree reads
 * those fields to choose between an empty-state card and the full card. BuildSvg writes the same
 * fields out as raw SVG markup.
 */
using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Zugzwang.Domain.Enums;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Pure Blazor SVG line chart: Classique / Rapide / Blitz Elo progression.
/// Participations are sorted by date internally per type.
/// </summary>
public class PlayerEloChart : ComponentBase
{
    /// <summary>Participations to plot — one point per (tournament, date).</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<ParticipationPoint> Participations { get; set; } = Array.Empty<ParticipationPoint>();

    /// <summary>Chart title.</summary>
    [Parameter]
    public string Title { get; set; } = "Evolution Elo";

    // SVG viewBox dimensions. Width chosen to match a typical desktop card; CSS
    // sets the responsive width (the SVG itself is fixed, axes auto-scale).
    private const int s_chartWidth = 800;
    private const int s_chartHeight = 200;
    /// <summary>
    /// The padding carves the drawable box out of the viewBox. With these values x runs from 36 to
    /// 788 and y from 8 to 178, which leaves room for Elo labels on the left and year labels below.
    /// </summary>
    private const int s_padLeft = 36;
    private const int s_padRight = 12;
    private const int s_padTop = 8;
    private const int s_padBottom = 22;

    /// <summary>Tournament type to show. Null = all three.</summary>
    [Parameter] public TournamentType? TypeFilter { get; set; }

    /// <summary>One Elo-vs-date series per TournamentType (max 3).</summary>
    private sealed record Series(
        TournamentType Type, string Label, string Color,
        List<DataPoint> Points)
    {
        /// <summary>Format for SVG polyline "points" attribute.</summary>
        public string PolylinePoints =>
            string.Join(" ", Points.Select(p =>
                p.X.ToString(CultureInfo.InvariantCulture) + "," +
                p.Y.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Keeps the original date and Elo for the tooltip, next to the X and Y pixel coordinates that
    /// are already scaled.
    /// </summary>
    private sealed record DataPoint(DateOnly Date, int Elo, double X, double Y);

    /// <summary>Y-axis tick: pixel position + Elo value to display.</summary>
    private sealed record GridLine(double Y, int Label);

    /// <summary>X-axis tick: pixel position + year label.</summary>
    private sealed record XTick(double X, string Label);

    /// <summary>
    /// BuildChart fills these fields and the render methods read them. They start empty, so a
    /// render before any build shows the empty-state card.
    /// </summary>
    private List<Series> _visibleSeries = new();
    private List<GridLine> _gridLines = new();
    private List<XTick> _xTicks = new();

    /// <summary>Builds the chart off the received participations.</summary>
    protected override void OnParametersSet()
    {
        // Rebuilding on every parameter change keeps the fields in step with the current
        // Participations and TypeFilter.
        BuildChart();
    }

    /// <summary>Sort + scale + build series list.</summary>
    private void BuildChart()
    {
        (TournamentType type, string label, string color)[] all =
        [
            (TournamentType.Standard, "Classique", "var(--zg-forest)"),
            (TournamentType.Rapid, "Rapide", "var(--zg-blue)"),
            (TournamentType.Blitz, "Blitz", "var(--zg-gold)")
        ];

        // Points with an Elo of zero or less are dropped, as are other types when a filter is set.
        // Only types with at least one point get a key. Each list is sorted by date so the
        // polyline runs left to right.
        Dictionary<TournamentType, List<ParticipationPoint>> byType = Participations
            .Where(p => p.Elo > 0)
            .Where(p => !TypeFilter.HasValue || p.Type == TypeFilter.Value)
            .GroupBy(p => p.Type)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.Date).ToList());

        // Merges every series into one list so that the Elo and date bounds are shared, which puts
        // all lines on the same axes.
        List<ParticipationPoint> flat = byType.Values.SelectMany(v => v).ToList();
        if (flat.Count == 0)
        {
            // Nothing to plot — keep the three series empty so the empty-state card is rendered.
            _visibleSeries = all.Select(d => new Series(d.type, d.label, d.color, [])).ToList();
            _gridLines = [];
            _xTicks = [];
            return;
        }

        int minElo = flat.Min(p => p.Elo);
        int maxElo = flat.Max(p => p.Elo);
        // Ensure a minimum 50-point spread, then add 5 % vertical headroom (at least 20).
        if (maxElo - minElo < 50)
        {
            // Example: with Elos from 1490 to 1510 the spread is 20, below 50. The midpoint is
            // 1500, so the bounds become 1475..1525.
            int mid = (minElo + maxElo) / 2;
            minElo = mid - 25;
            maxElo = mid + 25;
        }

        // Continuing the example: 5 % of 50 is 2, so the spread is 20. The minimum becomes 1455,
        // rounded down to 1450, and the maximum becomes 1545, rounded up to 1550.
        int spread = Math.Max(20, (int)((maxElo - minElo) * 0.05));
        minElo = (minElo - spread) / 10 * 10;
        maxElo = (maxElo + spread + 9) / 10 * 10;

        // Dates are converted to midnight so that subtracting them gives whole days.
        DateTime minDate = flat.Min(p => p.Date).ToDateTime(TimeOnly.MinValue);
        DateTime maxDate = flat.Max(p => p.Date).ToDateTime(TimeOnly.MinValue);
        if (minDate == maxDate)
        {
            // Single-date chart — pad 1 day each side so the centred marker doesn't sit at 0 of X.
            minDate = minDate.AddDays(-1);
            maxDate = maxDate.AddDays(1);
        }
        // Math.Max guards the division in the scaling below. After the single-date padding the
        // span is already at least two days.
        double dateSpanDays = Math.Max(1, (maxDate - minDate).TotalDays);

        // Drawable box inside the padding.
        const double xLeft = s_padLeft;
        const double xRight = s_chartWidth - s_padRight;
        const double yTop = s_padTop;
        const double yBottom = s_chartHeight - s_padBottom;
        double xRange = xRight - xLeft;
        double yRange = yBottom - yTop;
        double eloRange = Math.Max(1, maxElo - minElo);

        // Every one of the three types gets a Series, in the fixed order Classique, Rapide, Blitz.
        // A type with no points gets an empty list rather than being left out.
        _visibleSeries = all.Select(d =>
        {
            if (!byType.TryGetValue(d.type, out List<ParticipationPoint>? pts))
            {
                pts = new List<ParticipationPoint>();
            }

            List<DataPoint> scaled = pts.Select(p =>
            {
                // Example: a date halfway through the window gives xRel 0.5, so x = 36 + 0.5 × 752
                // = 412.
                double xRel = (p.Date.ToDateTime(TimeOnly.MinValue) - minDate).TotalDays / dateSpanDays;
                double xPx = xLeft + xRel * xRange;
                // SVG y grows downward, so the Elo is inverted. In a 1450..1550 window, Elo 1500
                // gives 178 − 0.5 × 170 = 93, and Elo 1550 reaches yTop.
                double yPx = yBottom - ((p.Elo - minElo) / eloRange) * yRange;
                return new DataPoint(p.Date, p.Elo, xPx, yPx);
            }).ToList();
            return new Series(d.type, d.label, d.color, scaled);
        }).ToList();

        // Grid: about four horizontal lines, step a multiple of 50 Elo.
        int gridStep = Math.Max(50, (int)Math.Ceiling((maxElo - minElo) / 4.0 / 50) * 50);
        _gridLines = [];
        // Starts at the smallest multiple of the step that is at least minElo, and stops before
        // maxElo, so no line sits on the top edge. For 1450..1550 with step 50, lines are drawn at
        // 1450 and 1500.
        for (int labelY = (minElo + gridStep - 1) / gridStep * gridStep; labelY < maxElo; labelY += gridStep)
        {
            double yRel = (labelY - minElo) / eloRange;
            double yPx = yBottom - yRel * yRange;
            _gridLines.Add(new GridLine(yPx, labelY));
        }

        // X ticks: one label per year boundary inside the window.
        _xTicks = [];
        int firstYear = minDate.Year;
        int lastYear = maxDate.Year;
        int yearSpan = lastYear - firstYear;
        // Every year gets a label up to a five-year span, every other year up to twelve, and every
        // fifth year beyond that.
        int yearStep = yearSpan <= 5 ? 1 : yearSpan <= 12 ? 2 : 5;
        for (int y = firstYear; y <= lastYear; y++)
        {
            // Years off the step are skipped, but the last year is always labelled. Example: 2010
            // to 2023 has a span of 13, so the step is 5 and labels appear at 2010, 2015, 2020 and
            // 2023.
            if ((y - firstYear) % yearStep != 0 && y != lastYear)
            {
                continue;
            }

            DateTime ticDate = new(y, 1, 1);
            // January 1 of the first year usually falls before the window, so that tick is clamped
            // to the left edge.
            if (ticDate < minDate)
            {
                ticDate = minDate;
            }

            double rel = (ticDate - minDate).TotalDays / dateSpanDays;
            double xPx = xLeft + rel * xRange;
            _xTicks.Add(new XTick(xPx, y.ToString()));
        }
    }

    /// <summary>Renders the card: header, legend and SVG chart, or an empty-state card.</summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // The empty state shows whenever no series has a point. This covers both no participations
        // at all and a filter that removes every point.
        bool hasData = _visibleSeries.Count > 0
                       && _visibleSeries.Any(s => s.Points.Count > 0);
        if (!hasData)
        {
            // Sequence numbers are fixed literals, one per source location, as Blazor's diffing
            // expects. The empty-state branch and the full-card branch use separate ranges.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "zg-card");
            builder.AddAttribute(2, "style",
                "padding:24px;text-align:center;color:var(--zg-ink-mute);margin-bottom:18px;");
            builder.OpenComponent<MudIcon>(3);
            builder.AddComponentParameter(4, nameof(MudIcon.Icon),
                @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M3.5 18.49l6-6.01 4 4L22 6.92l-1.41-1.41-7.09 7.97-4-4L2 16.99z""/>");
            builder.AddComponentParameter(5, nameof(MudIcon.Size), Size.Medium);
            builder.AddComponentParameter(6, nameof(MudIcon.Style), "opacity:0.4;");
            builder.CloseComponent();
            builder.AddMarkupContent(7, "\n        ");
            builder.AddMarkupContent(8,
                "<div style=\"margin-top:6px;font-size:var(--zg-fs-sm);\">Pas assez de donnees pour tracer l'evolution Elo sur cette periode.</div>");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "zg-card");
        builder.AddAttribute(11, "style", "padding:16px;margin-bottom:18px;");

        // Header row: icon + title.
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "style",
            "display:flex;align-items:center;justify-content:space-between;gap:8px;margin-bottom:8px;flex-wrap:wrap;");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "style", "display:flex;align-items:center;gap:8px;");
        builder.OpenComponent<MudIcon>(16);
        builder.AddComponentParameter(17, nameof(MudIcon.Icon),
            @"<g><rect fill=""none"" height=""24"" width=""24""/></g><g><g><g><path d=""M23,8c0,1.1-0.9,2-2,2c-0.18,0-0.35-0.02-0.51-0.07l-3.56,3.55C16.98,13.64,17,13.82,17,14c0,1.1-0.9,2-2,2s-2-0.9-2-2 c0-0.18,0.02-0.36,0.07-0.52l-2.55-2.55C10.36,10.98,10.18,11,10,11s-0.36-0.02-0.52-0.07l-4.55,4.56C4.98,15.65,5,15.82,5,16 c0,1.1-0.9,2-2,2s-2-0.9-2-2s0.9-2,2-2c0.18,0,0.35,0.02,0.51,0.07l4.56-4.55C8.02,9.36,8,9.18,8,9c0-1.1,0.9-2,2-2s2,0.9,2,2 c0,0.18-0.02,0.36-0.07,0.52l2.55,2.55C14.64,12.02,14.82,12,15,12s0.36,0.02,0.52,0.07l3.55-3.56C19.02,8.35,19,8.18,19,8 c0-1.1,0.9-2,2-2S23,6.9,23,8z""/></g></g></g>");
        builder.AddComponentParameter(18, nameof(MudIcon.Style), "color:var(--zg-forest);");
        builder.AddComponentParameter(19, nameof(MudIcon.Size), Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(20, "\n                ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "style",
            "font-family:var(--zg-font-serif);font-size:var(--zg-fs-md);font-weight:600;color:var(--zg-ink);");
        builder.AddContent(23, Title);
        builder.CloseElement();
        builder.CloseElement();

        // legend
        if (TypeFilter == null)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "style", "display:flex;gap:10px;font-size:var(--zg-fs-xs);");
            foreach (Series s in _visibleSeries.Where(s => s.Points.Count > 0))
            {
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "style",
                    "display:inline-flex;align-items:center;gap:4px;color:var(--zg-ink-2);");
                builder.OpenElement(28, "span");
                builder.AddAttribute(29, "style",
                    $"width:10px;height:10px;border-radius:50%;background:{s.Color};display:inline-block;");
                builder.CloseElement();
                builder.AddMarkupContent(30, "\n                            ");
                builder.AddContent(31, s.Label);
                builder.CloseElement();
            }

            builder.CloseElement(); // legend row
        }

        // This closes the header row opened with sequence 12, so the legend sits inside it as the
        // second flex child.
        builder.CloseElement(); // header row

        // SVG
        builder.AddMarkupContent(32, "\n\n        ");
        // Casting to MarkupString makes Blazor insert the SVG as raw markup instead of escaping it
        // as text.
        builder.AddContent(33, (MarkupString)BuildSvg());
        builder.CloseElement(); // card
    }

    /// <summary>Build the raw SVG markup as a markup string for `AddContent`.</summary>
    private string BuildSvg()
    {
        // The invariant culture keeps a dot as the decimal separator in SVG attributes whatever
        // the user's locale. The format "0.##" rounds to two decimals.
        CultureInfo cult = CultureInfo.InvariantCulture;
        StringBuilder sb = new(2048);
        // preserveAspectRatio="none" stretches the 800×200 viewBox to the full card width and a
        // 180px height, scaling each axis independently.
        sb.Append(
            $"<svg viewBox=\"0 0 {s_chartWidth} {s_chartHeight}\" preserveAspectRatio=\"none\" style=\"width:100%;height:180px;display:block;\">");

        foreach (GridLine grid in _gridLines)
        {
            sb.Append(
                $"<line x1=\"{s_padLeft}\" y1=\"{grid.Y.ToString("0.##", cult)}\" x2=\"{s_chartWidth - s_padRight}\" y2=\"{grid.Y.ToString("0.##", cult)}\" stroke=\"var(--zg-border-2)\" stroke-width=\"1\" stroke-dasharray=\"2 3\" />");
            // The label sits 6 units left of the grid with end anchoring, so it is right-aligned.
            // The +4 on y roughly centres the text on the line.
            sb.Append(
                $"<text x=\"{s_padLeft - 6}\" y=\"{(grid.Y + 4).ToString("0.##", cult)}\" font-size=\"10\" fill=\"var(--zg-ink-mute)\" text-anchor=\"end\" font-family=\"var(--zg-font-mono)\">{grid.Label}</text>");
        }

        foreach (XTick tick in _xTicks)
        {
            // A y of 192 places the year labels inside the bottom padding, below the drawable box.
            sb.Append(
                $"<text x=\"{tick.X.ToString("0.##", cult)}\" y=\"{s_chartHeight - 8}\" font-size=\"10\" fill=\"var(--zg-ink-mute)\" text-anchor=\"middle\" font-family=\"var(--zg-font-mono)\">{tick.Label}</text>");
        }

        foreach (Series s in _visibleSeries.Where(s => s.Points.Count > 0))
        {
            // A polyline needs at least two points, so a series with a single point is drawn only
            // as its circle.
            if (s.Points.Count >= 2)
            {
                sb.Append(
                    $"<polyline points=\"{s.PolylinePoints}\" fill=\"none\" stroke=\"{s.Color}\" stroke-width=\"2\" stroke-linejoin=\"round\" stroke-linecap=\"round\" />");
            }

            foreach (DataPoint p in s.Points)
            {
                string cx = p.X.ToString("0.##", cult);
                string cy = p.Y.ToString("0.##", cult);
                // Each circle carries a title child, which browsers show as a tooltip giving the
                // series label, date and Elo.
                sb.Append(
                    $"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"3\" fill=\"{s.Color}\" stroke=\"var(--zg-surface)\" stroke-width=\"1.5\"><title>{s.Label} · {p.Date:dd/MM/yyyy} · {p.Elo} Elo</title></circle>");
            }
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Light DTO for one participation: date as <see cref="DateOnly"/>, Elo and tournament type.</summary>
    public sealed record ParticipationPoint(DateOnly Date, int Elo, TournamentType Type);
}
