/*
 * Converts tournament data in both directions between the external snapshot and TrfDocument, and
 * holds the small text parsers that imports share. FromTrf turns player rows and their per-round
 * cells into snapshot players and rounds, keeping results from White's side. ToTrf goes the other
 * way: it rebuilds rows from a snapshot, fills each round's cells from games and byes, and writes
 * Black's result through Mirror. The cadence that ToTrf writes to header 122 uses a format
 * ParseTimeControl can read back.
 */
using System.Text.RegularExpressions;
using Zugzwang.Application.DTOs;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Passage entre l'instantané d'un tournoi extérieur (ExternalTournamentSnapshot) et le modèle TRF16,
/// plus les petites lectures communes aux imports (cadence, titre, sexe, nom « NOM Prénom »).
/// </summary>
public static partial class TournamentTranslator
{
    /// <summary>Cadence « 90 min + 30 s », « 90'+30'' »… : minutes, incrément et type FIDE (≥ 60 min classique, &gt; 10 rapide, sinon blitz).</summary>
    public static (int Minutes, int Increment, TournamentType Type)? ParseTimeControl(string? text)
    {
        // The first number is taken as minutes and an optional "+ n" as the increment. Both "90
        // min + 30 s" and "90'+30''" give (90, 30). Text with no digit gives null.
        var m = TimeControlRegex().Match(text ?? "");
        if (!m.Success) return null;
        var minutes = int.Parse(m.Groups[1].Value);
        var increment = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        var total = minutes + increment; // 60 coups × incrément (s) = incrément en minutes
        // For example, 90+30 gives 120 and Standard, 15+10 gives 25 and Rapid, 10+0 gives exactly
        // 10 and Blitz, and 50+10 gives 60 and Standard.
        return (minutes, increment, total >= 60 ? TournamentType.Standard : total > 10 ? TournamentType.Rapid : TournamentType.Blitz);
    }

    [GeneratedRegex(@"(\d+)[^\d+]*(?:\+\s*(\d+))?")]
    private static partial Regex TimeControlRegex();

    /// <summary>
    /// Enum.TryParse also accepts numeric strings, so int.TryParse rejects inputs like "1" and
    /// IsDefined rejects values outside the enum. Null or blank text gives None.
    /// </summary>
    public static FideTitle ParseTitle(string? text) =>
        Enum.TryParse<FideTitle>(text?.Trim(), true, out var t) && Enum.IsDefined(t) && !int.TryParse(text, out _) ? t : FideTitle.None;

    /// <summary>
    /// The match ignores case; a blank or any other character gives Unknown.
    /// </summary>
    public static Gender ParseGender(char sex) => char.ToLowerInvariant(sex) switch
    {
        'm' => Gender.Male,
        'w' or 'f' => Gender.Female,
        _ => Gender.Unknown,
    };

    /// <summary>« DE LA TOUR Jean-Marc » → (DE LA TOUR, Jean-Marc) : les mots en capitales forment le nom.</summary>
    public static (string LastName, string FirstName) SplitName(string fullName)
    {
        var words = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The count stops at the first word that has no letter or contains a lower-case letter.
        var n = words.TakeWhile(w => w.Any(char.IsLetter) && w == w.ToUpperInvariant()).Count();
        // If no word is upper-case ("Jean Dupont") or every word is ("JEAN DUPONT"), only the
        // first word becomes the last name. An empty name gives two empty strings.
        if (n == 0 || n == words.Length) n = Math.Min(1, words.Length);
        return (string.Join(' ', words[..n]), string.Join(' ', words[n..]));
    }

    /// <summary>Résultat vu des Blancs (code TRF) → résultat vu des Noirs.</summary>
    public static char Mirror(char white) => white switch
    {
        '1' => '0', '0' => '1', '+' => '-', '-' => '+', 'W' => 'L', 'L' => 'W', var same => same,
    };

    /// <summary>Joueurs et rondes d'un fichier TRF, sous la forme de l'instantané (résultats vus des Blancs).</summary>
    public static (List<ExternalPlayer> Players, List<ExternalRound> Rounds) FromTrf(TrfDocument doc)
    {
        // A FIDE id of "" or "0" and an empty federation both become null.
        var players = doc.Players.Select(p => new ExternalPlayer(p.StartRank, p.LastName, p.FirstName,
            p.FideId.Length > 0 && p.FideId != "0" ? p.FideId : null, null, p.Federation.Length > 0 ? p.Federation : null,
            p.Rating, ParseTitle(p.Title), ParseGender(p.Sex), p.BirthDate)).ToList();
        var rounds = new List<ExternalRound>();
        for (var r = 0; r < doc.TotalRounds; r++)
        {
            // Only cells where this player had White against a real opponent are kept, so each
            // pairing appears once. Games are numbered from 1 in doc.Players order, and the result
            // stays White's code.
            var games = doc.Players.Select(p => (p, c: p.Cell(r)))
                .Where(x => x.c is { Opponent: > 0, Colour: 'w' })
                .Select((x, i) => new ExternalGame(i + 1, x.p.StartRank, x.c!.Value.Opponent, x.c.Value.Result))
                .ToList();
            // Only opponent-0 cells with result U or F count as byes. A filler cell such as (0,
            // '-', ' ') from ToTrf is neither a game nor a bye.
            var byes = doc.Players.Where(p => p.Cell(r) is { Opponent: 0, Result: 'U' or 'F' }).Select(p => p.StartRank).ToList();
            // A round with no game and no bye is left out, so round numbers in the list can have
            // gaps.
            if (games.Count > 0 || byes.Count > 0)
                rounds.Add(new ExternalRound(r + 1, r < doc.CompletedRounds, games, byes));
        }
        return (players, rounds);
    }

    /// <summary>Ligne 001 sans rondes.</summary>
    public static TrfPlayer Row(int startRank, Gender gender, FideTitle title, string lastName, string firstName,
        int? rating, string? federation, string? fideId, DateOnly? birthDate) => new()
    {
        StartRank = startRank,
        Sex = gender switch { Gender.Male => 'm', Gender.Female => 'w', _ => ' ' },
        Title = title == FideTitle.None ? "" : title.ToString(),
        LastName = lastName,
        FirstName = firstName,
        Rating = rating,
        Federation = federation ?? "",
        FideId = fideId ?? "",
        BirthDate = birthDate,
    };

    /// <summary>Instantané → fichier TRF16 (chemin commun des imports extérieurs vers l'import TRF).</summary>
    public static TrfDocument ToTrf(ExternalTournamentSnapshot s)
    {
        var doc = new TrfDocument();
        doc.Headers["012"] = s.Name;
        doc.Headers["022"] = s.City ?? "";
        doc.Headers["042"] = s.StartDate.ToString("yyyy/MM/dd");
        doc.Headers["052"] = s.EndDate?.ToString("yyyy/MM/dd") ?? "";
        doc.Headers["062"] = s.Players.Count.ToString();
        doc.Headers["102"] = s.ChiefArbiter ?? "";
        // For example, 90 and 30 become "90'+30''", which ParseTimeControl reads back as (90, 30).
        doc.Headers["122"] = $"{s.TimeControlMinutes}'+{s.TimeControlIncrement}''";
        doc.Headers["XXR"] = s.TotalRounds.ToString();
        // A duplicate StartRank makes ToDictionary throw.
        var rows = s.Players.ToDictionary(p => p.StartRank, p => Row(p.StartRank, p.Gender, p.Title, p.LastName, p.FirstName,
            p.Elo, p.Federation, p.FideId, p.BirthDate));
        foreach (var round in s.Rounds.OrderBy(r => r.RoundNumber))
        {
            // Every row is padded with empty cells up to this round's number, so [^1] is this
            // round's cell. A skipped round number stays as filler.
            foreach (var row in rows.Values)
                while (row.Rounds.Count < round.RoundNumber) row.Rounds.Add(new TrfCell(0, '-', ' '));
            foreach (var g in round.Games)
            {
                // A game whose start rank has no player row throws KeyNotFoundException. Black's
                // cell gets the mirrored result, so "1" becomes "0".
                rows[g.WhiteStartRank].Rounds[^1] = new TrfCell(g.BlackStartRank, 'w', g.Result);
                rows[g.BlackStartRank].Rounds[^1] = new TrfCell(g.WhiteStartRank, 'b', Mirror(g.Result));
            }
            // Byes are written as 'U', which FromTrf recognises again.
            foreach (var bye in round.ByeStartRanks)
                rows[bye].Rounds[^1] = new TrfCell(0, '-', 'U');
        }
        foreach (var row in rows.Values)
            row.Points = row.Rounds.Sum(c => TrfDocument.Points(c.Result));
        doc.Players.AddRange(rows.Values.OrderBy(p => p.StartRank));
        return doc;
    }
}
