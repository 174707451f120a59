using HtmlAgilityPack;

namespace Zugzwang.Infrastructure.Services.Scraping;

/// <summary>
/// Socle des scrapers de sites de tournois : le client HTTP et l'adresse de base du site. L'adresse vient du
/// réglage (appsettings.json) ; sans réglage, les pages sont lues sur le site de l'URL donnée.
/// </summary>
public abstract class ScraperBase
{
    protected readonly HttpClient Http;
    private readonly string? _baseUrl;

    protected ScraperBase(HttpClient? http, string? baseUrl)
    {
        Http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _baseUrl = baseUrl is null ? null : baseUrl.TrimEnd('/') + "/";
    }

    /// <summary>Vrai si l'URL est sur l'hôte du site (ou sous l'adresse réglée).</summary>
    protected bool IsOnSite(Uri url, string host) =>
        url.Host.Equals(host, StringComparison.OrdinalIgnoreCase)
        || url.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)
        || (_baseUrl != null && url.AbsoluteUri.StartsWith(_baseUrl, StringComparison.OrdinalIgnoreCase));

    protected string Root(Uri url) => _baseUrl ?? url.GetLeftPart(UriPartial.Authority) + "/";

    protected async Task<HtmlDocument> GetHtmlAsync(string url, CancellationToken ct)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(await Http.GetStringAsync(url, ct));
        return doc;
    }

    protected static string Text(HtmlNode? node) => HtmlEntity.DeEntitize(node?.InnerText ?? "").Trim();
}
