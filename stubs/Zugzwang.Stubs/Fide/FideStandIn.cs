// Stand-in : le site des classements FIDE (/fide-site : recherche, fiche, historique des classements,
// en HTML) et l'API FIDE (/fide-api : fiche et recherche en JSON, forme de FideApiPlayerJson).
// Pas les vrais services : les réponses sont construites à partir de Data/players.json.
using System.Globalization;
using System.Net;
using System.Text;
using Zugzwang.Stubs.Players;

namespace Zugzwang.Stubs.Fide;

public static class FideStandIn
{
    public static void Map(WebApplication app)
    {
        var data = PlayerData.Load();

        // ── Site (réglage Fide:SiteUrl = http://<hôte>/fide-site/) ──
        app.MapGet("/fide-site/incl_search_l.php", (string? search) =>
        {
            var rows = data.FideSearch(search).Select(p =>
                "<tr>" + Cells(
                    p.FideId.ToString()!, $"<a href=\"/profile/{p.FideId}\">{E(p.FideName)}</a>", E(p.Title),
                    E(p.Federation), N(p.FideStandard), N(p.FideRapid), N(p.FideBlitz), N(p.BirthYear), E(p.Gender))
                + "</tr>");
            return Html("<table id=\"table_results\" class=\"table\"><thead><tr>"
                + string.Concat(new[] { "ID", "Name", "Title", "Fed", "Std.", "Rapid", "Blitz", "B-Year", "Sex" }.Select(h => $"<th>{h}</th>"))
                + "</tr></thead><tbody>" + string.Concat(rows) + "</tbody></table>");
        });

        app.MapGet("/fide-site/profile/{id:long}", (long id) =>
        {
            if (data.ByFideId(id) is not { } p) return Results.NotFound();
            var info = new (string Header, string? Data)[]
            {
                ("FIDE ID:", id.ToString()), ("Federation:", p.Federation), ("B-Year:", p.BirthYear?.ToString()),
                ("Sex:", p.Gender == "F" ? "Female" : "Male"), ("FIDE title:", p.Title ?? "None"),
            };
            return Html($"<div class=\"profile-top-title\">{E(p.FideName)}</div>"
                + RatingBlock("gray", "std", p.FideStandard) + RatingBlock("red", "rapid", p.FideRapid)
                + RatingBlock("blue", "blitz", p.FideBlitz)
                + string.Concat(info.Select(i =>
                    "<div class=\"profile-top-info__block__row\">"
                    + $"<div class=\"profile-top-info__block__row__header\">{i.Header}</div>"
                    + $"<div class=\"profile-top-info__block__row__data\">{E(i.Data)}</div></div>")));
        });

        // Historique mensuel : Period | RTNG | GMS | RPD | GMS | BLZ | GMS
        app.MapGet("/fide-site/profile/{id:long}/chart", (long id) =>
        {
            if (data.ByFideId(id) is not { } p) return Results.NotFound();
            var rows = (p.History ?? new()).OrderByDescending(h => (h.Year, h.Month)).Select(h =>
                "<tr>" + Cells(
                    new DateTime(h.Year, h.Month, 1).ToString("yyyy-MMM", CultureInfo.InvariantCulture),
                    N(h.Standard), h.Standard is null ? "" : N(h.Games),
                    N(h.Rapid), h.Rapid is null ? "" : N(h.Games),
                    N(h.Blitz), h.Blitz is null ? "" : N(h.Games)) + "</tr>");
            return Html("<table class=\"profile-table profile-table_chart-table\"><thead><tr>"
                + "<th>Period</th><th>RTNG</th><th>GMS</th><th>RPD</th><th>GMS</th><th>BLZ</th><th>GMS</th>"
                + "</tr></thead><tbody>" + string.Concat(rows) + "</tbody></table>");
        });

        // ── API (réglage Fide:ApiUrl = http://<hôte>/fide-api/) ──
        app.MapGet("/fide-api/players", (string? q) => Results.Json(data.FideSearch(q).Select(ApiPlayer)));

        app.MapGet("/fide-api/players/{id:long}", (long id) =>
            data.ByFideId(id) is { } p ? Results.Json(ApiPlayer(p)) : Results.NotFound());
    }

    private static object ApiPlayer(StubPlayer p) => new
    {
        fide_id = p.FideId,
        name = p.FideName,
        federation = p.Federation,
        title = p.Title,
        standard = p.FideStandard,
        rapid = p.FideRapid,
        blitz = p.FideBlitz,
    };

    private static string RatingBlock(string color, string label, int? rating) =>
        $"<div class=\"profile-top-rating-data profile-top-rating-data_{color}\">"
        + $"<span class=\"profile-top-rating-dataDesc\">{label}</span>{(rating is null ? "Not rated" : N(rating))}</div>";

    private static string Cells(params string[] cells) => string.Concat(cells.Select(c => $"<td>{c}</td>"));

    private static string N(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? "";

    private static string E(string? text) => WebUtility.HtmlEncode(text ?? "");

    private static IResult Html(string body) => Results.Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>{body}</body></html>",
        "text/html; charset=utf-8");
}
