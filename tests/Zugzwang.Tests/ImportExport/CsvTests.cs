/*
 * Tests the CSV handling of a tournament's players. Export writes a fixed header and then one row
 * per player, ranked by points and then Buchholz. Import first previews a file without writing
 * anything and then registers its rows. Each test takes its data from
 * TrfTests.SmallTournamentAsync in a TestDatabase. The Csv helper turns text lines into an
 * in-memory UTF-8 stream, so the same content can be given to both preview and import.
 */
using System.Text;
using Zugzwang.Domain.Entities;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Tests.Tournaments;

namespace Zugzwang.Tests.ImportExport;

public class CsvTests
{
    [Fact]
    public async Task Players_are_exported_by_points_then_buchholz()
    {
        using var db = new TestDatabase();
        var t = await TrfTests.SmallTournamentAsync(db);
        var path = Path.GetTempFileName();
        await new TournamentCsvExportService(db.Tournaments).ExportPlayersAsync(t.Id, path);

        var lines = (await File.ReadAllLinesAsync(path)).ToList();
        Assert.Equal(TournamentCsvExportService.Header, lines[0]);
        // Six lines are the header plus the fixture's five players.
        Assert.Equal(6, lines.Count);
        // DUPONT has 2 points from the round-1 win and the round-2 forfeit win. His Buchholz of 2
        // is LEROY's 1 plus FAURE's 1; the unplayed round-3 game adds nothing.
        Assert.Equal("DUPONT Jean,1,2000,FM,650000,2,2,true", lines[1]);
        Assert.Equal("DURAND Paul,2,1800,,650002,1.5,1.5,false", lines[2]); // l'exempt de la ronde 3 compte
        // LEROY's Buchholz traced: opponents DUPONT (2) and DURAND (1.5) give 3.5. FAURE's only
        // played opponent, DUPONT, gives 2.
        Assert.Equal("LEROY Zoé,3,1700,,,1,3.5,false", lines[3]); // 1 point, Buchholz 3,5 devant FAURE (2)
        Assert.StartsWith("FAURE Marc,4,", lines[4]);
    }

    /// <summary>
    /// Lines are joined with CRLF and no newline follows the last one.
    /// </summary>
    private static MemoryStream Csv(params string[] lines) =>
        new(Encoding.UTF8.GetBytes(string.Join("\r\n", lines)));

    [Fact]
    public async Task Preview_counts_new_known_registered_and_invalid_rows_then_import_registers_them()
    {
        using var db = new TestDatabase();
        var source = await TrfTests.SmallTournamentAsync(db);
        var dupont = source.Registrations.Single(r => r.PairingNumber == 1).Player;
        var target = new Tournament { Name = "Blitz" };
        // DUPONT is registered in the target beforehand, so his CSV row must count as already
        // registered rather than be added again.
        target.Registrations.Add(new TournamentRegistration { TournamentId = target.Id, PlayerId = dupont.Id, PairingNumber = 1 });
        await db.Tournaments.AddAsync(target);
        string[] csv =
        [
            TournamentCsvExportService.Header,
            "DUPONT Jean,1,2000,FM,650000,2,2,true",   // déjà inscrit
            "\"MARTIN Lea\",2,1900,,,1,0,false",       // connue : nom normalisé (accent, casse)
            "NOUVEAU Joueur,3,abc,,,0,0,false",       // inconnu, Elo illisible
            "NOUVEAU Joueur,4,1500,,,0,0,false",      // doublon du fichier : déjà pris par la ligne précédente
            ",5,1400,,,0,0,false",                    // nom vide
        ];
        var service = new TournamentCsvImportService(db.Tournaments, db.Players);

        var preview = await service.PreviewAsync(target.Id, Csv(csv));
        // The five data rows split as follows: one new player (the first NOUVEAU row), one known
        // player (MARTIN), two already registered (DUPONT, and the second NOUVEAU row that the
        // first one claimed), and one invalid row (the empty name). The unreadable Elo does not
        // make its row invalid; it only raises the single warning.
        Assert.Equal((6 - 1, 1, 1, 2, 1), (preview.TotalRows, preview.NewPlayers, preview.ExistingPlayers, preview.AlreadyRegistered, preview.InvalidRows));
        Assert.Contains("Ligne 4", Assert.Single(preview.Warnings));
        Assert.Equal(5, (await db.Players.GetAllAsync()).Count); // l'aperçu n'écrit rien

        // Two registrations are added, MARTIN and one NOUVEAU, numbered 2 and 3 after the existing
        // 1. Only NOUVEAU creates a player, so the count goes from 5 to 6.
        Assert.Equal(2, await service.ImportAsync(target.Id, Csv(csv)));
        target = (await db.Tournaments.GetByIdWithAllDataAsync(target.Id))!;
        // The name shown for the file's "MARTIN Lea" is the stored player's "MARTIN Léa", which
        // shows the row was matched and not copied.
        Assert.Equal(["DUPONT Jean", "MARTIN Léa", "NOUVEAU Joueur"], target.Registrations.OrderBy(r => r.PairingNumber).Select(r => r.Player.FullName));
        Assert.Equal([1, 2, 3], target.Registrations.Select(r => r.PairingNumber).Order());
        Assert.Equal(6, (await db.Players.GetAllAsync()).Count);
    }

    [Fact]
    public async Task Empty_or_headless_csv_is_refused()
    {
        using var db = new TestDatabase();
        var t = await TrfTests.SmallTournamentAsync(db);
        var service = new TournamentCsvImportService(db.Tournaments, db.Players);
        // Three cases are refused: an empty file, a header followed only by a blank line, and a
        // header that differs from the export header.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.PreviewAsync(t.Id, Csv("")));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.PreviewAsync(t.Id, Csv(TournamentCsvExportService.Header, "")));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.PreviewAsync(t.Id, Csv("Nom,Elo", "DUPONT Jean,2000")));
    }
}
