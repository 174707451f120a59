/*
 * Tests TRF export and import. One test exports a fixture tournament and imports it back,
 * expecting the same data. Others check that the type is detected from the time-control line and
 * can be overridden, that a scraped snapshot is translated into TRF, and that malformed files are
 * refused. SmallTournamentAsync builds the fixture, which CsvTests also uses. Pairings reduces a
 * tournament's games to pairing numbers, so two tournaments can be compared even though their
 * registrations have different ids.
 */
using System.Text;
using Zugzwang.Application.DTOs;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Tests.Tournaments;

namespace Zugzwang.Tests.ImportExport;

public class TrfTests
{
    /// <summary>5 joueurs, 2 rondes jouées (exempt, forfait, bye demandé) et une ronde appariée sans résultat.</summary>
    internal static async Task<Tournament> SmallTournamentAsync(TestDatabase db)
    {
        // TotalRounds is 4 while only three rounds are created, so one planned round is never
        // paired.
        var t = new Tournament { Name = "Open d'été", StartDate = new DateOnly(2025, 7, 1), TotalRounds = 4 };
        string[] names = ["DUPONT Jean", "MARTIN Léa", "DURAND Paul", "LEROY Zoé", "FAURE Marc"];
        foreach (var (name, i) in names.Select((n, i) => (n, i)))
        {
            var (last, first) = TournamentTranslator.SplitName(name);
            // Only the first three players get FIDE ids (650000 to 650002), and gender alternates
            // starting with male. The loop below gives Elo 2000, 1900, 1800, 1700 and 1600, and
            // the FM title only to DUPONT.
            var p = new Player { LastName = last, FirstName = first, FideId = i < 3 ? $"65000{i}" : null, Federation = "FRA",
                Gender = i % 2 == 0 ? Gender.Male : Gender.Female, BirthDate = new DateOnly(1990 + i, 1, 2) };
            await db.Players.AddAsync(p);
            t.Registrations.Add(new TournamentRegistration { TournamentId = t.Id, Player = p, PlayerId = p.Id, PairingNumber = i + 1,
                EloAtRegistration = 2000 - 100 * i, TitleAtRegistration = i == 0 ? FideTitle.FM : FideTitle.None });
        }
        var reg = t.Registrations.ToDictionary(r => r.PairingNumber);
        // MARTIN (pairing 2) asks for a bye in round 2. That round then has no bye player and no
        // game for him.
        reg[2].RequestedByes.Add(2);
        // R takes byes and players as pairing numbers and turns them into registration ids through
        // reg. Each game's board number is its position in the list plus one.
        Round R(int n, RoundStatus status, int? bye, params (int W, int B, GameResult Res)[] games)
        {
            var round = new Round { TournamentId = t.Id, RoundNumber = n, Status = status, ByeRegistrationId = bye is int b ? reg[b].Id : null };
            round.Games.AddRange(games.Select((g, i) => new Game { RoundId = round.Id, Board = i + 1,
                WhiteRegistrationId = reg[g.W].Id, BlackRegistrationId = reg[g.B].Id, Result = g.Res }));
            return round;
        }
        t.Rounds.Add(R(1, RoundStatus.Completed, 5, (1, 4, GameResult.WhiteWin), (2, 3, GameResult.Draw)));
        // Round 2 holds the forfeit: FAURE (white, 5) loses by forfeit to DUPONT.
        t.Rounds.Add(R(2, RoundStatus.Completed, null, (5, 1, GameResult.BlackWinsByForfeit), (3, 4, GameResult.BlackWin)));
        t.Rounds.Add(R(3, RoundStatus.Paired, 3, (1, 2, GameResult.NotPlayed), (4, 5, GameResult.NotPlayed)));
        await db.Tournaments.AddAsync(t);
        // The tournament is reloaded so that players, ids and rounds come back the way the store
        // returns them.
        return (await db.Tournaments.GetByIdWithAllDataAsync(t.Id))!;
    }

    /// <summary>
    /// Rows are sorted by round and then by white's pairing number, so the comparison does not
    /// depend on the order in which games are stored.
    /// </summary>
    private static (int W, int B, int Round, GameResult Res)[] Pairings(Tournament t) =>
        t.Rounds.SelectMany(r => r.Games.Select(g => (
            t.Registrations.Single(x => x.Id == g.WhiteRegistrationId).PairingNumber,
            t.Registrations.Single(x => x.Id == g.BlackRegistrationId).PairingNumber, r.RoundNumber, g.Result)))
        .OrderBy(x => x.Item3).ThenBy(x => x.Item1).ToArray();

    [Fact]
    public async Task Export_then_import_gives_back_the_same_players_pairings_and_results()
    {
        using var db = new TestDatabase();
        var source = await SmallTournamentAsync(db);
        var path = Path.GetTempFileName();
        // City and chief arbiter are written into the file at export time; the preview below reads
        // them back.
        await new TrfExportService(db.Tournaments).ExportAsync(source.Id, "Lyon", "ARBITRE Anne", path);
        var text = await File.ReadAllTextAsync(path);
        Assert.StartsWith("012 Open d'été", text);
        // A player line holds the right-aligned pairing number, the sex letter, the title and the
        // name as "LAST, First".
        Assert.Contains("001    1 m FM DUPONT, Jean", text);

        var import = new TrfImportService(db.Tournaments, db.Players);
        await using (var s = File.OpenRead(path))
        {
            var preview = await import.PreviewAsync(s);
            // All 5 players match existing ones, so none are new. Only 2 rounds count as
            // completed, because round 3 is merely paired.
            Assert.Equal(("Lyon", "ARBITRE Anne", 4, 5, 5, 0, 2), (preview.City, preview.ChiefArbiter, preview.TotalRounds,
                preview.PlayerCount, preview.MatchedPlayers, preview.NewPlayers, preview.CompletedRounds));
        }
        Guid id;
        // Import gets a new stream because the preview's stream was disposed by its using block.
        await using (var s = File.OpenRead(path))
            id = await import.ImportAsync(s, "user-1");

        var copy = (await db.Tournaments.GetByIdWithAllDataAsync(id))!;
        // No player was created: each one was found by FIDE id or by normalised name.
        Assert.Equal(5, (await db.Players.GetAllAsync()).Count); // tous retrouvés (FIDE ou nom normalisé)
        Assert.Equal(source.Registrations.Select(r => (r.PairingNumber, r.PlayerId, r.EloAtRegistration, r.TitleAtRegistration)),
            copy.Registrations.OrderBy(r => r.PairingNumber).Select(r => (r.PairingNumber, r.PlayerId, r.EloAtRegistration, r.TitleAtRegistration)));
        Assert.Equal(Pairings(source), Pairings(copy));
        // The byes come back as pairing 5 in round 1, none in round 2 and pairing 3 in round 3.
        Assert.Equal([5, null, 3], copy.Rounds.Select(r => copy.Registrations.FirstOrDefault(x => x.Id == r.ByeRegistrationId)?.PairingNumber));
        Assert.Equal([RoundStatus.Completed, RoundStatus.Completed, RoundStatus.Paired], copy.Rounds.Select(r => r.Status));
        // MARTIN's requested bye for round 2 survives the round trip.
        Assert.Equal([2], copy.Registrations.Single(r => r.PairingNumber == 2).RequestedByes);
        Assert.Equal(("user-1", "Lyon", 4), (copy.CreatedByUserId, copy.City, copy.TotalRounds));
    }

    /// <summary>
    /// The "122" line holds a 15-minute, 10-second time control, which the preview classes as
    /// Rapid. Player 1's accented mixed-case name must match the stored "LEFEVRE Eloise"; player 2
    /// is unknown and marked 'w'.
    /// </summary>
    private const string RapidTrf =
        "012 Rapide du dimanche\n042 2025/03/02\n122 15'+10''\n" +
        "001    1 m    Lefèvre, Éloïse                   1850 FRA             1990/01/01  1.0    1     2 w 1\n" +
        "001    2 w    NOUVEAU, Joueur                   1700 FRA                         0.0    2     1 b 0\n";

    private static MemoryStream Stream(string text) => new(Encoding.UTF8.GetBytes(text));

    [Fact]
    public async Task Import_detects_the_type_from_the_time_control_and_honours_the_override()
    {
        using var db = new TestDatabase();
        var known = new Player { LastName = "LEFEVRE", FirstName = "Eloise" };
        await db.Players.AddAsync(known);
        var import = new TrfImportService(db.Tournaments, db.Players);

        var preview = await import.PreviewAsync(Stream(RapidTrf));
        // There is one matched player, one new player and one completed round.
        Assert.Equal((TournamentType.Rapid, 1, 1, 1), (preview.DetectedType, preview.MatchedPlayers, preview.NewPlayers, preview.CompletedRounds));

        var id = await import.ImportAsync(Stream(RapidTrf), "u", overrideType: TournamentType.Blitz);
        var t = (await db.Tournaments.GetByIdWithAllDataAsync(id))!;
        Assert.Equal(TournamentType.Blitz, t.TournamentType);
        Assert.Equal(known.Id, t.Registrations.Single(r => r.PairingNumber == 1).PlayerId); // nom normalisé
        var created = (await db.Players.GetAllAsync()).Single(p => p.LastName == "NOUVEAU");
        // The new player's 1700 rating is stored in EloBlitz, following the overridden type, and
        // standard Elo stays null. The 'w' sex letter gives Female.
        Assert.Equal((1700, (int?)null, Gender.Female), (created.EloBlitz!.Value, created.EloStandard, created.Gender));
        // The "1" on player 1's white game becomes WhiteWin.
        Assert.Equal(GameResult.WhiteWin, t.Rounds.Single().Games.Single().Result);
    }

    [Fact]
    public async Task Snapshot_unrated_loss_of_white_is_an_unrated_win_of_black()
    {
        using var db = new TestDatabase();
        // The game is coded 'L' for white. The translator gives player 1 0 points and player 2 1
        // point, and the import then stores an ordinary BlackWin.
        var trf = TournamentTranslator.ToTrf(new ExternalTournamentSnapshot { Source = "ffe", Url = "u", ExternalId = "1", Name = "Open",
            TotalRounds = 1, Players = [new(1, "BLANC", "Jean"), new(2, "NOIR", "Luc")], Rounds = [new(1, true, [new(1, 1, 2, 'L')], [])] });
        Assert.Equal([0d, 1d], trf.Players.Select(p => p.Points));
        var id = await new TrfImportService(db.Tournaments, db.Players).ImportAsync(Stream(trf.ToString()), "u");
        Assert.Equal(GameResult.BlackWin, (await db.Tournaments.GetByIdWithAllDataAsync(id))!.Rounds.Single().Games.Single().Result);
    }

    [Fact]
    public async Task Malformed_trf_is_refused_with_the_faulty_line()
    {
        using var db = new TestDatabase();
        var import = new TrfImportService(db.Tournaments, db.Players);
        // The second line has "xx" where the pairing number should be, and the error message names
        // that line.
        var bad = await Assert.ThrowsAsync<FormatException>(() => import.PreviewAsync(Stream("012 X\n001   xx m    A, B\n")));
        Assert.Contains("Ligne 2", bad.Message);
        // The game line's opponent now points to pairing number 9, which no player has.
        await Assert.ThrowsAsync<FormatException>(() => import.PreviewAsync(Stream(RapidTrf.Replace("     2 w 1", "     9 w 1"))));
        // A file without any player line is refused.
        await Assert.ThrowsAsync<FormatException>(() => import.PreviewAsync(Stream("012 Pas de joueurs\n")));
    }
}
