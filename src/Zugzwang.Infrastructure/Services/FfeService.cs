/*
 * Scrapes FFE HTML pages for player and club lookups. Every lookup goes through ReadRowsAsync,
 * which keeps the table rows whose class is liste_clair or liste_fonce and returns their cells.
 * Player and club rows are then read by fixed column position. A licence list costs one page
 * request per licence.
 */
using HtmlAgilityPack;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using static Zugzwang.Infrastructure.Services.FfeFideHttp;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Lecture du site de la FFE (adresse FfeSite:BaseUrl) : pages ListeJoueurs.aspx
/// (Action=FFE par nom, NRFFE par licence, JOUEURCLUBREF par club) et ListeClubs.aspx.
/// Lignes de résultat « liste_clair » / « liste_fonce » ; colonnes des joueurs :
/// NrFFE | Nom | Aff. | Elo | Rapide | Blitz | Cat. | Club (lien FicheClub.aspx?Ref=) | N° FIDE.
/// </summary>
public class FfeService(FfeSiteOptions options) : IFfeService
{
    public Task<List<FfePlayerDto>> SearchByNameAsync(string lastName, string firstName = "", CancellationToken ct = default) =>
        ReadPlayersAsync($"ListeJoueurs.aspx?Action=FFE&Nom={Esc(lastName)}&Prenom={Esc(firstName)}", ct);

    /// <summary>
    /// Returns the first row found, or null when the page has no result row.
    /// </summary>
    public async Task<FfePlayerDto?> GetByFfeIdAsync(string ffeId, CancellationToken ct = default) =>
        (await ReadPlayersAsync($"ListeJoueurs.aspx?Action=NRFFE&Licence={Esc(ffeId)}", ct)).FirstOrDefault();

    public Task<List<FfePlayerDto>> GetPlayersByClubAsync(string clubRef, CancellationToken ct = default) =>
        ReadPlayersAsync($"ListeJoueurs.aspx?Action=JOUEURCLUBREF&ClubRef={Esc(clubRef)}", ct);

    /// <summary>
    /// Licences are fetched one after another, in input order. Licences with no matching row are
    /// skipped, and a repeated licence is requested and added again.
    /// </summary>
    public async Task<List<FfePlayerDto>> GetPlayersByLicencesAsync(IReadOnlyCollection<string> licences, CancellationToken ct = default)
    {
        var players = new List<FfePlayerDto>();
        foreach (var licence in licences)
            if (await GetByFfeIdAsync(licence, ct) is { } player)
                players.Add(player);
        return players;
    }

    public async Task<List<FfeClubDto>> SearchClubsAsync(string clubName, CancellationToken ct = default) =>
        (await ReadRowsAsync($"ListeClubs.aspx?Nom={Esc(clubName)}", ct))
            .Select(td => new FfeClubDto(ClubRef(td[0]), Text(td[0]), Text(td[1]), int.TryParse(Text(td[2]), out var n) ? n : null))
            .ToList();

    /// <summary>
    /// Each player row must have at least nine cells, because cells 0 to 8 are indexed directly.
    /// </summary>
    private async Task<List<FfePlayerDto>> ReadPlayersAsync(string path, CancellationToken ct) =>
        (await ReadRowsAsync(path, ct)).Select(td =>
        {
            var (elo, eloType) = Rating(td[3]);
            var (rapid, rapidType) = Rating(td[4]);
            var (blitz, blitzType) = Rating(td[5]);
            return new FfePlayerDto(
                FfeId: Text(td[0]) ?? "", FullName: Text(td[1]) ?? "",
                Elo: elo, EloType: eloType, EloRapid: rapid, EloRapidType: rapidType, EloBlitz: blitz, EloBlitzType: blitzType,
                Category: Text(td[6]), Club: Text(td[7]), LicenceType: Text(td[2]),
                ClubRef: ClubRef(td[7]), FideId: Text(td[8]));
        }).ToList();

    /// <summary>Cellules de chaque ligne de résultat de la page.</summary>
    private async Task<List<HtmlNode[]>> ReadRowsAsync(string path, CancellationToken ct)
    {
        var doc = new HtmlDocument();
        // A 404 loads an empty document, so no rows match and the caller gets an empty list.
        doc.LoadHtml(await FfeFideHttp.GetAsync(options.BaseUrl, path, ct) ?? "");
        // HtmlAgilityPack's SelectNodes returns null when nothing matches, which is why an empty
        // sequence is substituted here.
        return (doc.DocumentNode.SelectNodes("//tr[@class='liste_clair' or @class='liste_fonce']") ?? Enumerable.Empty<HtmlNode>())
            .Select(tr => tr.Elements("td").ToArray())
            .ToList();
    }

    /// <summary>
    /// Entities such as &amp;nbsp; are decoded before trimming; a cell that is blank after trimming
    /// becomes null.
    /// </summary>
    private static string? Text(HtmlNode td) =>
        HtmlEntity.DeEntitize(td.InnerText).Trim() is { Length: > 0 } s ? s : null;

    /// <summary>Référence du club d'après le lien « FicheClub.aspx?Ref=… ».</summary>
    private static string? ClubRef(HtmlNode td) =>
        td.SelectSingleNode(".//a")?.GetAttributeValue("href", "").Split("Ref=") is [_, var r] && r.Length > 0 ? r : null;

    /// <summary>« 1850 F » → (1850, "F") ; cellule vide → (null, null).</summary>
    private static (int?, string?) Rating(HtmlNode td)
    {
        // A value of 0, a non-numeric first word, or an empty cell all give (null, null). A bare
        // 1850 gives (1850, null), and 1850 f gives (1850, "F").
        var parts = (Text(td) ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 && int.TryParse(parts[0], out var v) && v > 0
            ? (v, parts.Length > 1 ? parts[1].ToUpperInvariant() : null)
            : (null, null);
    }
}
