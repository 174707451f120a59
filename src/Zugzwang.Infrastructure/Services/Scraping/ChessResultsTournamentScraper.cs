/*
 * Builds an ExternalTournamentSnapshot for a chess-results tournament from two downloads: the
 * tournament's HTML page and its TRF export. FetchAsync takes the numeric id from the URL path and
 * fetches the English page. It gathers that page's two-cell table rows into a label-to-value map,
 * then downloads the TRF bytes, parses them with TrfDocument and hands them to
 * TournamentTranslator for players and rounds. Each header field takes the page value first and
 * falls back to a TRF header code. The same bytes are returned again as a new stream in TrfStream.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.Infrastructure.Services.Scraping;

/// <summary>
/// Tournoi publié sur chess-results : page du tournoi (tnrN.aspx?lan=1, en-tête et lien d'export TRF),
/// puis l'export TRF16 qui donne joueurs, appariements et résultats (conservé dans TrfStream).
/// Adresse du site : réglage « ChessResults:BaseUrl ».
/// </summary>
public sealed partial class ChessResultsTournamentScraper : ScraperBase, IExternalTournamentScraper
{
    public ChessResultsTournamentScraper(HttpClient? http = null, string? baseUrl = null)
        : base(http, baseUrl ?? AppSettingsFile.Get("ChessResults:BaseUrl")) { }

    public string SourceName => "chess-results";

    /// <summary>
    /// Both conditions must hold: the host or configured base must match, and the path must contain
    /// tnrN.aspx. A bare site home page is refused.
    /// </summary>
    public bool CanHandle(Uri url) => IsOnSite(url, "chess-results.com") && TnrRegex().IsMatch(url.AbsolutePath);

    /// <summary>
    /// Group 1 holds only the digits, so "/tnr987.aspx" gives "987". A URL without a number throws
    /// here, before anything is downloaded.
    /// </summary>
    public string ExtractExternalId(Uri url) => TnrRegex().Match(url.AbsolutePath) is { Success: true } m
        ? m.Groups[1].Value
        : throw new ArgumentException($"Pas de numéro de tournoi chess-results dans {url}.");

    /// <summary>
    /// The pattern is not anchored and ignores case, so "TNR987.ASPX" anywhere in the path also
    /// matches.
    /// </summary>
    [GeneratedRegex(@"tnr(\d+)\.aspx", RegexOptions.IgnoreCase)]
    private static partial Regex TnrRegex();

    public async Task<ExternalTournamentSnapshot> FetchAsync(Uri url, CancellationToken ct = default)
    {
        var id = ExtractExternalId(url);
        // Root always ends with "/", so the concatenation below and the relative Uri resolution on
        // the export link both form valid addresses.
        var root = Root(url);
        var page = await GetHtmlAsync($"{root}tnr{id}.aspx?lan=1", ct);
        // Only rows with exactly two cells count. DistinctBy keeps the first row for each label,
        // so ToDictionary cannot throw on a repeated label.
        var rows = (page.DocumentNode.SelectNodes("//table[@class='CRs1']//tr") ?? Enumerable.Empty<HtmlAgilityPack.HtmlNode>())
            .Select(tr => tr.SelectNodes("td")).Where(td => td is { Count: 2 }).DistinctBy(td => Text(td![0]))
            .ToDictionary(td => Text(td![0]), td => Text(td![1]));
        // This matches on a label prefix. When nothing matches, the default pair's Value is null,
        // which triggers the TRF fallbacks below.
        string? Row(string prefix) => rows.FirstOrDefault(kv => kv.Key.StartsWith(prefix)).Value;

        // Hrefs are de-entitized so that "&amp;" becomes "&". The first link containing "prt=7"
        // wins; otherwise the export address is built from the id.
        var trfLink = page.DocumentNode.SelectNodes("//a[@href]")?
            .Select(a => HtmlAgilityPack.HtmlEntity.DeEntitize(a.GetAttributeValue("href", "")))
            .FirstOrDefault(h => h.Contains("prt=7")) ?? $"tnr{id}.aspx?lan=1&prt=7";
        var trfBytes = await Http.GetByteArrayAsync(new Uri(new Uri(root), trfLink), ct);
        using var reader = new StreamReader(new MemoryStream(trfBytes));
        var trf = TrfDocument.Parse(reader);
        var (players, rounds) = TournamentTranslator.FromTrf(trf);

        // Every yyyy/MM/dd value in the row is collected. With two or more, the first is the start
        // and the last is the end. With one, the end falls back to TRF 052. With none, StartDate
        // stays the default DateOnly.
        var dates = Regex.Matches(Row("Date") ?? trf["042"] ?? "", @"\d{4}/\d{2}/\d{2}")
            .Select(m => DateOnly.ParseExact(m.Value, "yyyy/MM/dd", CultureInfo.InvariantCulture)).ToList();
        var cadence = TournamentTranslator.ParseTimeControl(Row("Time control") ?? trf["122"]);
        // chess-results nomme la cadence « Time control (Standard|Rapid|Blitz) ».
        var tcKey = rows.Keys.FirstOrDefault(k => k.StartsWith("Time control")) ?? "";
        // A "(Rapid)" or "(Blitz)" suffix on the page label overrides the type inferred from the
        // cadence; with neither, the result is Standard.
        var type = tcKey.Contains("(Rapid)") ? Domain.Enums.TournamentType.Rapid
            : tcKey.Contains("(Blitz)") ? Domain.Enums.TournamentType.Blitz
            : cadence?.Type ?? Domain.Enums.TournamentType.Standard;

        // If no cadence could be parsed, the minutes and increment default to 90 and 30. An empty
        // h2 falls back to TRF 012, then to an empty string.
        return new ExternalTournamentSnapshot
        {
            Source = SourceName,
            Url = url.ToString(),
            ExternalId = id,
            Name = Text(page.DocumentNode.SelectSingleNode("//h2")) is { Length: > 0 } name ? name : trf["012"] ?? "",
            City = Row("Location") ?? trf["022"],
            ChiefArbiter = Row("Chief Arbiter") ?? trf["102"],
            StartDate = dates.FirstOrDefault(),
            EndDate = dates.Count > 1 ? dates[^1] : TrfDocument.ParseDate(trf["052"]),
            TotalRounds = int.TryParse(Row("Number of rounds"), out var n) ? n : trf.TotalRounds,
            TournamentType = type,
            TimeControlMinutes = cadence?.Minutes ?? 90,
            TimeControlIncrement = cadence?.Increment ?? 30,
            Players = players,
            Rounds = rounds,
            TrfStream = new MemoryStream(trfBytes),
        };
    }
}
