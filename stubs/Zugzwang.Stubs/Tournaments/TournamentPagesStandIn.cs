// Stand-in : pages publiques d'un tournoi sur le site FFE (fiche du tournoi, grille américaine) et sur
// chess-results (page du tournoi, export TRF). Ce ne sont pas les vrais sites : les pages sont construites à
// chaque requête à partir de Data/tournament.json (joueurs, rondes, résultats), sous les préfixes /ffe-site/
// (comme les pages joueurs du stand-in FFE) et /chess-results/. Le balisage imite celui des vrais sites.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Zugzwang.Stubs.Tournaments;

public static class TournamentPagesStandIn
{
    /// <summary>
    /// The JSON file is read once, on the first request, and then kept for the life of the process,
    /// so every page shows the same tournament. The real sites serve their tournaments' current
    /// data.
    /// </summary>
    private static readonly Lazy<TournamentData> Data = new(() => JsonSerializer.Deserialize<TournamentData>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "tournament.json")),
        new JsonSerializerOptions(JsonSerializerDefaults.Web))!);

    public static void Map(WebApplication app)
    {
        if (!((IApplicationBuilder)app).Properties.TryAdd(nameof(TournamentPagesStandIn), true)) return; // déjà servi
        app.MapGet("/ffe-site/FicheTournoi.aspx", (int? Ref) =>
            Ref == Data.Value.FfeRef ? Html(FfeFiche(Data.Value)) : Results.NotFound());

        // URL=Tournois/Id/<ref>/<ref>&Action=Ga : grille américaine (seule action servie ici).
        app.MapGet("/ffe-site/Resultats.aspx", (string? URL, string? Action) =>
            URL?.Split('/') is [_, _, var r, ..] && r == Data.Value.FfeRef.ToString() && Action == "Ga"
                ? Html(FfeGrid(Data.Value))
                : Results.NotFound());

        // tnr<id>.aspx?lan=1 : page du tournoi ; &prt=7 : export TRF16 du tournoi.
        app.MapGet("/chess-results/tnr{id:int}.aspx", (int id, int? prt) =>
            id != Data.Value.ChessResultsId ? Results.NotFound()
            : prt == 7 ? Results.Text(Trf(Data.Value), "text/plain; charset=utf-8")
            : Html(ChessResultsPage(Data.Value)));
    }

    private static IResult Html(string body) =>
        Results.Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + body + "</body></html>",
            "text/html; charset=utf-8");

    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string FfeFiche(TournamentData t)
    {
        string Label(string id, string value) =>
            $"<tr><td>{id}</td><td><span id=\"ctl00_ContentPlaceHolderMain_Label{id}\">{E(value)}</span></td></tr>";
        return "<table class=\"tableau_violet\">"
            + Label("Nom", t.Name) + Label("Ville", t.City)
            + Label("Dates", $"du {t.StartDate:dd/MM/yyyy} au {t.EndDate:dd/MM/yyyy}")
            + Label("NbrRondes", t.TotalRounds.ToString()) + Label("Cadence", $"{t.Minutes} min + {t.Increment} s")
            + Label("Arbitre", t.ChiefArbiter) + "</table>";
    }

    /// <summary>Grille américaine : joueurs numérotés dans l'ordre du classement (points, puis Elo).</summary>
    private static string FfeGrid(TournamentData t)
    {
        var rows = Rows(t);
        var order = rows.OrderByDescending(r => r.Points).ThenByDescending(r => r.Player.Elo).ToList();
        var place = order.Select((r, i) => (r.StartRank, i + 1)).ToDictionary(x => x.StartRank, x => x.Item2);
        var played = t.Rounds.TakeWhile(r => r.Games.All(g => g.Result != null)).Count();
        var sb = new StringBuilder("<table><tr class=papi_liste_t><td>Pl</td><td>Nom</td><td>Elo</td><td>Fédé</td>");
        for (var r = 1; r <= played; r++) sb.Append($"<td>R {r}</td>");
        sb.Append("<td>Pts</td></tr>");
        foreach (var (row, i) in order.Select((r, i) => (r, i)))
        {
            var p = row.Player;
            sb.Append($"<tr class={(i % 2 == 0 ? "papi_liste_c" : "papi_liste_f")}><td>{i + 1}</td>")
              .Append($"<td>{E(p.LastName + " " + p.FirstName)}</td><td>{p.Elo} {(p.FideId != null ? "F" : "N")}</td><td>{p.Federation}</td>");
            foreach (var c in row.Cells.Take(played))
            {
                var text = c?.Result switch
                {
                    'U' => "EXE",
                    null or ' ' => "",
                    var res => $"{res switch { '1' => "+", '0' => "-", '=' => "=", '+' => ">", _ => "<" }}{place[c!.Opponent]}{(c.White ? "B" : "N")}",
                };
                sb.Append("<td>").Append(text).Append("</td>");
            }
            sb.Append($"<td>{Fmt(row.Points)}</td></tr>");
        }
        return sb.Append("</table>").ToString();
    }

    private static string ChessResultsPage(TournamentData t)
    {
        string Row(string k, string v) => $"<tr><td class=\"CR\">{k}</td><td class=\"CR\">{E(v)}</td></tr>";
        return $"<h2>{E(t.Name)}</h2><table class=\"CRs1\">"
            + Row("Federation", t.Federation) + Row("Chief Arbiter", t.ChiefArbiter) + Row("Location", t.City)
            + Row("Number of rounds", t.TotalRounds.ToString())
            + Row("Time control (Standard)", $"{t.Minutes} min + {t.Increment} sec")
            + Row("Date", $"{t.StartDate:yyyy/MM/dd} to {t.EndDate:yyyy/MM/dd}")
            + "</table><a href=\"tnr" + t.ChessResultsId + ".aspx?lan=1&amp;prt=7\">TRF</a>";
    }

    private static string Trf(TournamentData t)
    {
        var rows = Rows(t);
        var sb = new StringBuilder();
        sb.Append("012 ").AppendLine(t.Name).Append("022 ").AppendLine(t.City).Append("032 ").AppendLine(t.Federation)
          .Append("042 ").AppendLine(t.StartDate.ToString("yyyy/MM/dd")).Append("052 ").AppendLine(t.EndDate.ToString("yyyy/MM/dd"))
          .Append("062 ").AppendLine(rows.Count.ToString()).Append("092 Individual: Swiss-System\n")
          .Append("102 ").AppendLine(t.ChiefArbiter).Append("122 ").AppendLine($"{t.Minutes}'+{t.Increment}''")
          .Append("XXR ").AppendLine(t.TotalRounds.ToString());
        var ranks = rows.OrderByDescending(r => r.Points).Select((r, i) => (r.StartRank, i + 1)).ToDictionary(x => x.StartRank, x => x.Item2);
        foreach (var row in rows)
        {
            var p = row.Player;
            var line = new StringBuilder(string.Format(CultureInfo.InvariantCulture,
                "001 {0,4} {1}{2,3} {3,-33} {4,4} {5,3} {6,11} {7,10} {8,4} {9,4}",
                row.StartRank, p.Sex, p.Title ?? "", $"{p.LastName}, {p.FirstName}", p.Elo, p.Federation, p.FideId ?? "",
                p.BirthDate?.ToString("yyyy/MM/dd") ?? "", Fmt(row.Points), ranks[row.StartRank]));
            foreach (var c in row.Cells)
                line.Append(c?.Result switch
                {
                    null => "  0000 - Z",
                    'U' => "  0000 - U",
                    var res => $"  {c!.Opponent,4} {(c.White ? 'w' : 'b')} {res}",
                });
            sb.AppendLine(line.ToString());
        }
        return sb.ToString();
    }

    private static string Fmt(double points) => points.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>Pour chaque joueur, ses cases ronde par ronde vues de son côté (résultat au sens TRF).</summary>
    private static List<PlayerRow> Rows(TournamentData t)
    {
        var rows = t.Players.Select((p, i) => new PlayerRow(i + 1, p, new Cell[t.Rounds.Count])).ToList();
        for (var r = 0; r < t.Rounds.Count; r++)
        {
            var round = t.Rounds[r];
            if (round.Bye is int bye) rows[bye - 1].Cells[r] = new Cell(0, false, 'U');
            foreach (var g in round.Games)
            {
                var (w, b) = g.Result switch
                {
                    "1-0" => ('1', '0'), "0-1" => ('0', '1'), "1/2" => ('=', '='),
                    "+-" => ('+', '-'), "-+" => ('-', '+'), "--" => ('-', '-'), _ => (' ', ' '),
                };
                rows[g.White - 1].Cells[r] = new Cell(g.Black, true, w);
                rows[g.Black - 1].Cells[r] = new Cell(g.White, false, b);
            }
        }
        return rows;
    }

    private sealed record Cell(int Opponent, bool White, char? Result);

    private sealed record PlayerRow(int StartRank, PlayerData Player, Cell?[] Cells)
    {
        public double Points => Cells.Sum(c => c?.Result switch { '1' or '+' or 'U' => 1.0, '=' => 0.5, _ => 0.0 });
    }

    private sealed record TournamentData(int FfeRef, int ChessResultsId, string Name, string City, string Federation,
        string ChiefArbiter, DateOnly StartDate, DateOnly EndDate, int TotalRounds, int Minutes, int Increment,
        List<PlayerData> Players, List<RoundData> Rounds);

    private sealed record PlayerData(string LastName, string FirstName, string Sex, string? Title, int Elo,
        string Federation, string? FideId, string? FfeId, DateOnly? BirthDate);

    private sealed record RoundData(int? Bye, List<GameData> Games);

    private sealed record GameData(int White, int Black, string? Result);
}
