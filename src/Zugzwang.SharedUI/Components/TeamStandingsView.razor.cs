/*
 * Renders a team tournament's standings as a table with an optional category filter bar, building
 * the render tree by hand. OnParametersSet asks TeamStandingsHelper.Compute for the standing rows
 * and derives the distinct category list from them. BuildRenderTree reads those two lists together
 * with the two selection fields. A chip click calls SelectCategory, which only changes the
 * selection; the component then re-renders, and FilteredStandings narrows the rows.
 * OnParametersSet never resets the selection, so a chosen filter survives recomputation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Services;
using Zugzwang.Domain.Entities;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Affiche le classement d'un tournoi 'Team' (inter-equipes), agrege a
/// partir des equipes du tournoi et des inscriptions de leurs membres.
/// Filtre optionnel par categorie d'equipe (pill bar en haut) + tableau
/// des equipes, avec :
///  - Rang (rang dans le classement)
///  - Cat. (rang dans la categorie uniquement si filtre 'toutes cat')
///  - Equipe
///  - Categorie (chip teinte)
///  - Moy. Elo (moyenne Elo de l'equipe)
///  - J (matches joues cumules)
///  - Pts eq. (pts equipe cumules)
///  - Pts ind. (somme des points individuels du tournoi)
///  - Buchholz (Buchholz equipe)
///  - SB (Sonneborn-Berger equipe)
///  - V/N/D
///
/// Le classement est recalcule a chaque changement de parametres via
/// TeamStandingsHelper.
/// </summary>
public class TeamStandingsView : ComponentBase
{
    /// <summary>
    /// Shared by both placeholder cards, so the two messages look the same.
    /// </summary>
    private const string EmptyCardStyle =
        "padding:24px;text-align:center;color:var(--zg-ink-mute);font-size:var(--zg-fs-md);";

    /// <summary>
    /// The null-forgiving default only silences the compiler; BuildRenderTree and OnParametersSet
    /// still check for null before using it.
    /// </summary>
    [Parameter] public Tournament Tournament { get; set; } = null!;

    /// <summary>
    /// Replaced on every parameter set, and empty whenever the tournament is missing or not a team
    /// tournament.
    /// </summary>
    private List<TeamStanding> _standings = new();
    /// <summary>
    /// A null entry stands for teams without a category and becomes its own chip, labelled "Sans
    /// categorie".
    /// </summary>
    private List<string?> _categories = new();
    private string? _selectedCategory = null;
    /// <summary>
    /// Needed alongside _selectedCategory because a null category means two things: "show every
    /// team" or "show only teams without a category". For example, the "Sans categorie" chip sets
    /// (null, false), while "Toutes" sets (null, true).
    /// </summary>
    private bool _selectedCategoryAll = true;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Tournament is null || !Tournament.IsTeamTournament)
        {
            builder.AddMarkupContent(0,
                $"<div class=\"zg-card\" style=\"{EmptyCardStyle}\">" +
                "Le classement equipe n'est disponible que pour les tournois inter-equipes.</div>");
            return;
        }

        // Checked after the team-tournament test, so an empty team tournament gets its own message
        // instead of the generic one.
        if (_standings.Count == 0)
        {
            builder.AddMarkupContent(1,
                $"<div class=\"zg-card\" style=\"{EmptyCardStyle}\">" +
                "Aucune equipe active. Composez les equipes dans l'onglet « Equipes » pour voir le classement.</div>");
            return;
        }

        // Barre de filtre par categorie, seulement s'il y a plusieurs categories.
        if (_categories.Count > 1)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "style", "margin-bottom:14px;");
            builder.AddMarkupContent(4,
                "<div class=\"zg-mono zg-muted\" style=\"font-size:var(--zg-fs-xs);text-transform:uppercase;letter-spacing:0.06em;margin-bottom:6px;\">" +
                "Filtrer par categorie</div>");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "style", "display:flex;gap:6px;flex-wrap:wrap;");

            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "zg-team-cat-chip " + (_selectedCategoryAll ? "active" : ""));
            builder.AddAttribute(9, "type", "button");
            // Clears the filter by switching back to "all" mode; the null argument also removes
            // the category suffix from the summary.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCategory(null, true)));
            builder.AddMarkupContent(11, "Toutes ");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "zg-team-cat-count");
            // The total count is always shown, whatever the selection.
            builder.AddContent(14, _standings.Count);
            builder.CloseElement();
            builder.CloseElement();

            // Each iteration reuses sequence numbers 15 to 23, which is how Blazor expects
            // repeated content inside a loop.
            foreach (var cat in _categories)
            {
                var label = cat ?? "Sans categorie";
                // Counted over all standings, not over the filtered rows, so chip counts stay the
                // same when the selection changes. Comparing strings with == lets a null category
                // match the null chip.
                var count = _standings.Count(s => s.CategoryName == cat);
                // No chip is highlighted while in "all" mode, even when _selectedCategory happens
                // to match.
                var isActive = !_selectedCategoryAll && _selectedCategory == cat;

                builder.OpenElement(15, "button");
                builder.AddAttribute(16, "class", "zg-team-cat-chip " + (isActive ? "active" : ""));
                builder.AddAttribute(17, "type", "button");
                // Each closure captures its own loop value, so every chip selects its own
                // category. The all flag defaults to false here.
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCategory(cat)));
                builder.AddContent(19, label);
                builder.AddContent(20, " ");
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "zg-team-cat-count");
                builder.AddContent(23, count);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // The Cat. column is shown only when viewing every team across several categories. Header
        // and body both test this flag, so the columns stay aligned.
        var showCategoryRank = _selectedCategoryAll && _categories.Count > 1;
        // Materialised once, so the summary count and the rows in the body come from the same
        // filter pass.
        var rows = FilteredStandings.ToList();

        // Resume au-dessus du tableau.
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "zg-mono zg-muted");
        builder.AddAttribute(26, "style", "font-size:var(--zg-fs-xs);margin-bottom:10px;display:flex;gap:14px;");
        builder.OpenElement(27, "span");
        builder.AddContent(28, rows.Count);
        builder.AddContent(29, " equipe(s) classees");
        builder.CloseElement();
        // No suffix appears for "all" mode or for the null-category filter, because both leave
        // _selectedCategory null.
        if (_selectedCategory is not null)
        {
            builder.OpenElement(30, "span");
            builder.AddMarkupContent(31, "· categorie ");
            builder.OpenElement(32, "strong");
            builder.AddAttribute(33, "style", "color:var(--zg-ink-2);");
            builder.AddContent(34, _selectedCategory);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(35, "table");
        builder.AddAttribute(36, "class", "zg-tbl");

        builder.OpenElement(37, "thead");
        builder.OpenElement(38, "tr");
        builder.AddMarkupContent(39, "<th style=\"width:50px;text-align:right\">Rang</th>");
        if (showCategoryRank)
        {
            builder.AddMarkupContent(40, "<th style=\"width:60px;text-align:right\">Cat.</th>");
        }
        builder.AddMarkupContent(41, "<th>Equipe</th>");
        builder.AddMarkupContent(42, "<th style=\"width:130px\">Categorie</th>");
        builder.AddMarkupContent(43, "<th style=\"width:80px;\" class=\"num\">Moy. Elo</th>");
        builder.AddMarkupContent(44, "<th style=\"width:42px;\" class=\"num\">J</th>");
        builder.AddMarkupContent(45, "<th style=\"width:64px;\" class=\"num\"><strong>Pts eq.</strong></th>");
        builder.AddMarkupContent(46, "<th style=\"width:64px;\" class=\"num\">Pts ind.</th>");
        builder.AddMarkupContent(47, "<th style=\"width:64px;\" class=\"num\">Buchholz</th>");
        builder.AddMarkupContent(48, "<th style=\"width:64px;\" class=\"num\">SB</th>");
        builder.AddMarkupContent(49, "<th style=\"width:88px;text-align:center\">V/N/D</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(50, "\r\n        ");
        builder.OpenElement(51, "tbody");
        foreach (var row in rows)
        {
            // Rank comes from the full standings and is not renumbered by the filter. When a
            // category is filtered, podium styling still follows the overall rank.
            var isPodium = row.Rank <= 3;

            builder.OpenElement(52, "tr");

            builder.OpenElement(53, "td");
            builder.AddAttribute(54, "class", "num");
            builder.AddAttribute(55, "style",
                "font-weight:" + (isPodium ? "700" : "500") +
                ";color:" + (isPodium ? "var(--zg-gold)" : "var(--zg-ink-2)") + ";");
            builder.AddContent(56, row.Rank);
            builder.CloseElement();

            if (showCategoryRank)
            {
                builder.OpenElement(57, "td");
                builder.AddAttribute(58, "class", "num dim");
                builder.AddContent(59, row.RankInCategory);
                builder.CloseElement();
            }

            builder.OpenElement(60, "td");
            builder.OpenElement(61, "strong");
            builder.AddAttribute(62, "class", "zg-serif");
            builder.AddAttribute(63, "style", "font-size:var(--zg-fs-md);");
            builder.AddContent(64, row.Name);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(65, "\r\n                    ");
            builder.OpenElement(66, "td");
            // A null or empty category both render a dimmed dash instead of a chip.
            if (!string.IsNullOrEmpty(row.CategoryName))
            {
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "zg-chip");
                builder.AddAttribute(69, "style", "background:var(--zg-forest-bg);color:var(--zg-forest-ink);border-color:transparent;");
                builder.AddContent(70, row.CategoryName);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(71, "<span class=\"dim\">—</span>");
            }
            builder.CloseElement();

            builder.AddMarkupContent(72, "\r\n                    ");
            builder.OpenElement(73, "td");
            builder.AddAttribute(74, "class", "num");
            // Any average of zero or below is shown as a dash.
            builder.AddContent(75, row.AverageElo > 0 ? row.AverageElo.ToString() : "—");
            builder.CloseElement();

            builder.AddMarkupContent(76, "\r\n                    ");
            builder.OpenElement(77, "td");
            builder.AddAttribute(78, "class", "num dim");
            builder.AddContent(79, row.MatchesPlayed);
            builder.CloseElement();

            builder.AddMarkupContent(80, "\r\n                    ");
            builder.OpenElement(81, "td");
            builder.AddAttribute(82, "class", "num");
            builder.AddAttribute(83, "style", "font-weight:700;color:var(--zg-forest);");
            builder.AddContent(84, row.TeamScore);
            builder.CloseElement();

            builder.AddMarkupContent(85, "\r\n                    ");
            builder.OpenElement(86, "td");
            builder.AddAttribute(87, "class", "num");
            // Goes through FormatDecimal, so whole totals print without decimals.
            builder.AddContent(88, FormatDecimal(row.IndividualPointsTotal));
            builder.CloseElement();

            builder.AddMarkupContent(89, "\r\n                    ");
            builder.OpenElement(90, "td");
            builder.AddAttribute(91, "class", "num dim");
            builder.AddContent(92, row.TeamBuchholz);
            builder.CloseElement();

            builder.AddMarkupContent(93, "\r\n                    ");
            builder.OpenElement(94, "td");
            builder.AddAttribute(95, "class", "num dim");
            builder.AddContent(96, FormatDecimal(row.TeamSonnebornBerger));
            builder.CloseElement();

            builder.AddMarkupContent(97, "\r\n                    ");
            builder.OpenElement(98, "td");
            builder.AddAttribute(99, "class", "num zg-mono");
            builder.AddAttribute(100, "style", "text-align:center;font-size:var(--zg-fs-sm);");
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "style", "color:var(--zg-forest);");
            builder.AddContent(103, row.Wins);
            builder.CloseElement();
            builder.AddContent(104, "/");
            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "style", "color:var(--zg-blue);");
            builder.AddContent(107, row.Draws);
            builder.CloseElement();
            builder.AddContent(108, "/");
            builder.OpenElement(109, "span");
            builder.AddAttribute(110, "style", "color:var(--zg-red);");
            builder.AddContent(111, row.Losses);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs before each render caused by new parameters, so the standings always reflect the
    /// tournament object that was passed in.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Tournament is null || !Tournament.IsTeamTournament)
        {
            // Clears any lists left over from a previous team tournament. BuildRenderTree returns
            // early for this case anyway.
            _standings = new();
            _categories = new();
            return;
        }
        _standings = TeamStandingsHelper.Compute(Tournament);
        _categories = _standings
            .Select(s => s.CategoryName)
            .Distinct()
            .OrderBy(c => c ?? "\uFFFF")
            .ToList();
    }

    /// <summary>
    /// Evaluated lazily, so each read re-runs the Where against the current selection.
    /// </summary>
    private IEnumerable<TeamStanding> FilteredStandings =>
        _selectedCategoryAll
            ? _standings
            : _standings.Where(s => s.CategoryName == _selectedCategory);

    /// <summary>
    /// No StateHasChanged call is needed: the EventCallback created with this component as receiver
    /// re-renders it after the handler returns. When all is true, the cat value is ignored by the
    /// filter and only affects the summary suffix.
    /// </summary>
    private void SelectCategory(string? cat, bool all = false)
    {
        _selectedCategory = cat;
        _selectedCategoryAll = all;
    }

    /// <summary>
    /// Whole values use "0" with the current culture; fractional values use invariant "0.#", so the
    /// separator is always a dot. For example, 3.0 gives "3", 2.5 gives "2.5" and 2.74 gives "2.7".
    /// </summary>
    private static string FormatDecimal(decimal d)
    {
        // Buchholz / S-B sont décimaux non-entiers parfois. On montre 1 décimale
        // si la valeur n'est pas un entier, sinon pas de décimale (plus net).
        return d == Math.Floor(d)
            ? d.ToString("0")
            : d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
}
