/*
 * Scrapes the FIDE ratings site. LoadAsync fetches a path and parses it into an HTML document, or
 * gives null on a 404. Search results are read by column position. A profile is read from
 * header/value pairs plus rating blocks found by their label. The rating history parses dated
 * monthly rows, sorts them oldest first, and splits them into three series of rating and games
 * played.
 */
using System.Globalization;
using HtmlAgilityPack;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using static Zugzwang.Infrastructure.Services.FfeFideHttp;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Lecture du site des classements FIDE (adresse Fide:SiteUrl) :
/// recherche incl_search_l.php?search= (table « table_results » :
/// ID | Name | Title | Fed | Std. | Rapid | Blitz | B-Year | Sex), fiche profile/{id}
/// et historique mensuel profile/{id}/chart (Period | RTNG | GMS | RPD | GMS | BLZ | GMS).
/// </summary>
public class FideService(FideOptions options) : IFideService
{
    public async Task<List<FidePlayerDto>> SearchByNameAsync(string query, CancellationToken ct = default) =>
        (await LoadAsync($"incl_search_l.php?search={Esc(query)}", ct))
            ?.DocumentNode.SelectNodes("//table[@id='table_results']/tbody/tr")?
            .Select(tr => tr.Elements("td").Select(Text).ToArray())
            .Select(c => new FidePlayerDto(c[0] ?? "", c[1] ?? "", c[3], c[2], Int(c[4]), Int(c[5]), Int(c[6]), Int(c[7]), c[8]))
            .ToList()
        ?? new List<FidePlayerDto>();

    public async Task<FidePlayerDto?> GetByFideIdAsync(string fideId, CancellationToken ct = default)
    {
        if (await LoadAsync($"profile/{Esc(fideId)}", ct) is not { } doc) return null;
        var root = doc.DocumentNode;
        // Each header's text, minus its trailing colon (Federation: becomes Federation), is the
        // key; the value is the text of the next sibling div.
        var info = (root.SelectNodes("//div[@class='profile-top-info__block__row__header']") ?? Enumerable.Empty<HtmlNode>())
            .ToDictionary(h => Text(h)!.TrimEnd(':'), h => Text(h.SelectSingleNode("following-sibling::div[1]")));
        // Finds the rating block whose span text equals desc, for example std, and parses its
        // first direct text node. Non-numeric or blank text gives null.
        int? RatingOf(string desc) => Int(Text(root.SelectSingleNode(
            $"//div[contains(@class,'profile-top-rating-data')][span='{desc}']/text()")));
        // The literal title None is turned into null, like a missing one.
        var title = info.GetValueOrDefault("FIDE title");
        return new FidePlayerDto(
            fideId.Trim(), Text(root.SelectSingleNode("//div[@class='profile-top-title']")) ?? "",
            info.GetValueOrDefault("Federation"), title is null or "None" ? null : title,
            RatingOf("std"), RatingOf("rapid"), RatingOf("blitz"),
            Int(info.GetValueOrDefault("B-Year")), info.GetValueOrDefault("Sex")?[..1]);
    }

    /// <summary>Historique mensuel des classements (standard, rapide, blitz), du plus ancien au plus récent.</summary>
    public async Task<FideRatingHistory> GetRatingHistoryAsync(string fideId, CancellationToken ct = default)
    {
        // Only rows whose first cell parses as a four-digit year, a hyphen and an English month
        // abbreviation are kept; header or malformed rows drop out before sorting.
        var rows = (await LoadAsync($"profile/{Esc(fideId)}/chart", ct))
            ?.DocumentNode.SelectNodes("//table[contains(@class,'profile-table_chart-table')]/tbody/tr")?
            .Select(tr => tr.Elements("td").Select(Text).ToArray())
            .Where(c => DateTime.TryParseExact(c[0], "yyyy-MMM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            .Select(c => (Date: DateTime.ParseExact(c[0]!, "yyyy-MMM", CultureInfo.InvariantCulture), Cells: c))
            .OrderBy(r => r.Date)
            .ToList();
        // rows is null when the page is a 404 or the chart table is missing; a table with no dated
        // rows yields three empty series instead.
        if (rows is null) return FideRatingHistory.Empty;
        // Column n holds the rating and n+1 the games played. Rows with a missing or zero rating
        // are skipped for that series only, and a missing games count stays null.
        List<FideRatingPoint> Series(int column) => rows
            .Where(r => Int(r.Cells[column]) is > 0)
            .Select(r => new FideRatingPoint(r.Date.Year, r.Date.Month, Int(r.Cells[column])!.Value, Int(r.Cells[column + 1])))
            .ToList();
        return new FideRatingHistory(Series(1), Series(3), Series(5));
    }

    private async Task<HtmlDocument?> LoadAsync(string path, CancellationToken ct)
    {
        if (await FfeFideHttp.GetAsync(options.SiteUrl, path, ct) is not { } html) return null;
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        return doc;
    }

    private static string? Text(HtmlNode? node) =>
        node is null ? null : HtmlEntity.DeEntitize(node.InnerText).Trim() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Text that does not parse as an integer becomes null.
    /// </summary>
    private static int? Int(string? text) => int.TryParse(text, out var v) ? v : null;
}
