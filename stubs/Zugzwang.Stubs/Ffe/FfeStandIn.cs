// Stand-in : l'API officielle de la FFE (/ffe-api, JSON snake_case, clé dans l'en-tête X-Api-Key)
// et le site de la FFE (/ffe-site, pages HTML des listes de licenciés et de clubs). Pas les vrais
// services : les réponses sont construites à partir de Data/players.json.
using System.Net;
using System.Text;
using Zugzwang.Stubs.Players;

namespace Zugzwang.Stubs.Ffe;

public static class FfeStandIn
{
    public static void Map(WebApplication app)
    {
        var data = PlayerData.Load();
        MapApi(app, data);
        MapSite(app, data);
    }

    // ───────────── API (réglage FfeApi:BaseUrl = http://<hôte>/ffe-api/) ─────────────

    private static void MapApi(WebApplication app, PlayerData data)
    {
        var api = app.MapGroup("/ffe-api").AddEndpointFilter(async (ctx, next) =>
            string.IsNullOrWhiteSpace(ctx.HttpContext.Request.Headers["X-Api-Key"])
                ? Results.Unauthorized()
                : await next(ctx));

        api.MapGet("/health", () => Results.Json(new { last_refresh_utc = data.LastRefreshUtc }));

        api.MapGet("/players", (string? last_name, string? first_name, string? licences) =>
        {
            var players = licences is null
                ? data.ByName(last_name, first_name)
                : licences.Split(',').Select(data.ByLicence).OfType<StubPlayer>();
            return Results.Json(players.Select(p => ApiPlayer(data, p, false)));
        });

        api.MapGet("/players/{licence}", (string licence) =>
            data.ByLicence(licence) is { } p ? Results.Json(ApiPlayer(data, p, true)) : Results.NotFound());

        api.MapGet("/clubs", (string? name) => Results.Json(data.ClubsNamed(name).Select(c => new
        {
            club_ref = c.Ref, name = c.Name, city = c.City, member_count = data.MemberCount(c)
        })));

        api.MapGet("/clubs/{clubRef}/players", (string clubRef) =>
            Results.Json(data.ByClub(clubRef).Select(p => ApiPlayer(data, p, false))));
    }

    /// <summary>Un joueur dans la forme de FfeApiPlayerJson ; la fiche seule porte l'historique FIDE.</summary>
    private static object ApiPlayer(PlayerData data, StubPlayer p, bool withHistory) => new
    {
        ffe_licence_number = p.Licence,
        last_name = p.LastName,
        first_name = p.FirstName,
        fide_id = p.FideId,
        birth_year = p.BirthYear,
        club = data.Club(p.ClubRef)?.Name,
        club_slug = p.ClubRef,
        licence_type = p.LicenceType,
        category = p.Category,
        standard_rating = p.Standard,
        standard_rating_label = p.StandardLabel,
        rapid_rating = p.Rapid,
        rapid_rating_label = p.RapidLabel,
        blitz_rating = p.Blitz,
        blitz_rating_label = p.BlitzLabel,
        fide_ratings = withHistory && p.History is { } h
            ? new
            {
                standard = Points(h, x => x.Standard),
                rapid = Points(h, x => x.Rapid),
                blitz = Points(h, x => x.Blitz),
            }
            : null,
    };

    private static IEnumerable<object> Points(List<StubHistoryPoint> history, Func<StubHistoryPoint, int?> rating) =>
        history.Where(x => rating(x) is not null)
               .Select(x => new { year = x.Year, month = x.Month, rating = rating(x), games = x.Games });

    // ───────────── Site (réglage FfeSite:BaseUrl = http://<hôte>/ffe-site/) ─────────────

    private static void MapSite(WebApplication app, PlayerData data)
    {
        // Action=FFE&Nom=&Prenom= (recherche par nom), Action=NRFFE&Licence= (une licence),
        // Action=JOUEURCLUBREF&ClubRef= (les licenciés d'un club).
        app.MapGet("/ffe-site/ListeJoueurs.aspx", (string? Action, string? Nom, string? Prenom, string? Licence, string? ClubRef) =>
        {
            var players = Action switch
            {
                "NRFFE" => new[] { data.ByLicence(Licence ?? "") }.OfType<StubPlayer>(),
                "JOUEURCLUBREF" => data.ByClub(ClubRef ?? ""),
                _ => data.ByName(Nom, Prenom),
            };
            var rows = players.Select((p, i) => Row(i,
                E(p.Licence),
                $"<a href=\"FicheJoueur.aspx?Id={E(p.Licence)}\">{E(p.LastName)} {E(p.FirstName)}</a>",
                E(p.LicenceType), Rating(p.Standard, p.StandardLabel), Rating(p.Rapid, p.RapidLabel),
                Rating(p.Blitz, p.BlitzLabel), E(p.Category),
                $"<a href=\"FicheClub.aspx?Ref={E(p.ClubRef)}\">{E(data.Club(p.ClubRef)?.Name)}</a>",
                p.FideId?.ToString() ?? ""));
            return Page("Liste des joueurs", "TableJoueurs",
                new[] { "NrFFE", "Nom", "Aff.", "Elo", "Rapide", "Blitz", "Cat.", "Club", "N° FIDE" }, rows);
        });

        app.MapGet("/ffe-site/ListeClubs.aspx", (string? Nom) =>
            Page("Liste des clubs", "TableClubs", new[] { "Club", "Ville", "Licenciés" },
                data.ClubsNamed(Nom).Select((c, i) => Row(i,
                    $"<a href=\"FicheClub.aspx?Ref={E(c.Ref)}\">{E(c.Name)}</a>", E(c.City),
                    data.MemberCount(c).ToString()))));
    }

    private static string Rating(int? value, string? label) => value is null ? "" : $"{value} {label}".Trim();

    private static string E(string? text) => WebUtility.HtmlEncode(text ?? "");

    private static string Row(int index, params string[] cells) =>
        $"<tr class=\"{(index % 2 == 0 ? "liste_clair" : "liste_fonce")}\">"
        + string.Concat(cells.Select(c => $"<td>{c}</td>")) + "</tr>";

    private static IResult Page(string title, string tableId, string[] headers, IEnumerable<string> rows)
    {
        var html = new StringBuilder()
            .Append($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>")
            .Append($"<table id=\"{tableId}\" class=\"page\"><tr class=\"liste_titre\">")
            .Append(string.Concat(headers.Select(h => $"<td>{E(h)}</td>"))).Append("</tr>")
            .Append(string.Concat(rows)).Append("</table></body></html>");
        return Results.Content(html.ToString(), "text/html; charset=utf-8");
    }
}
