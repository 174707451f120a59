/*
 * Runs the page-level services directly against a TestDatabase or in-memory entities.
 * TournamentService.RegisterPlayersAsync is given the ids the picker returns,
 * RegistrationFeeService.CalculateFee is given a tournament's rules, and PdfExportService writes
 * pairings and name tents. The PDF output is read back through PdfTests.PageText and checked by
 * the order in which names appear.
 */
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Tests.ImportExport;
using Zugzwang.Tests.Tournaments;

namespace Zugzwang.Tests.Pages;

/// <summary>
/// Ce que la page du tournoi fait de ce que ses boîtes de dialogue renvoient : joueurs à inscrire, ordre des appariements
/// et taille des chevalets à imprimer ; et le tarif par défaut de son formulaire.
/// </summary>
public class TournamentPageTests
{
    [Fact]
    public async Task Players_chosen_in_the_dialog_are_registered_once_after_the_last_pairing_number_with_the_rating_of_the_rate()
    {
        using var db = new TestDatabase();
        // The tournament starts with one registration, so new players continue from pairing number
        // 2.
        var tournament = await db.CreateTournamentAsync(1, t => t.TournamentType = TournamentType.Rapid);
        var rapid = new Player { LastName = "RAPIDE", FirstName = "Rémi", EloStandard = 1900, EloRapid = 1850, FideTitle = FideTitle.FM };
        var standardOnly = new Player { LastName = "LENT", FirstName = "Léa", EloStandard = 1600 };
        await db.Players.AddRangeAsync([rapid, standardOnly]);
        var alreadyIn = tournament.Registrations[0].PlayerId;
        var service = new TournamentService(db.Factory);

        // The list mixes cases: the already-registered player, the repeated rapid id and an
        // unknown id are all skipped, so only 2 players are registered. Registering the same
        // player again adds 0.
        Assert.Equal(2, await service.RegisterPlayersAsync(tournament.Id, [rapid.Id, alreadyIn, standardOnly.Id, rapid.Id, Guid.NewGuid()]));
        Assert.Equal(0, await service.RegisterPlayersAsync(tournament.Id, [rapid.Id]));

        var registrations = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!.Registrations;
        Assert.Equal([1, 2, 3], registrations.Select(r => r.PairingNumber));
        // In a Rapid tournament the rapid rating 1850 is used instead of the standard 1900, and
        // the title is copied.
        Assert.Equal(("RAPIDE Rémi", 1850, FideTitle.FM), (registrations[1].Player.FullName, registrations[1].EloAtRegistration, registrations[1].TitleAtRegistration));
        // A player with no rapid rating falls back to the standard rating of 1600.
        Assert.Equal(("LENT Léa", 1600), (registrations[2].Player.FullName, registrations[2].EloAtRegistration));
        Assert.All(registrations, r => Assert.Equal(RegistrationStatus.Active, r.Status));
        // An unknown tournament id throws instead of returning 0.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RegisterPlayersAsync(Guid.NewGuid(), [rapid.Id]));
    }

    [Fact]
    public void The_default_fee_applies_when_no_rule_matches()
    {
        // The service is built with a null dependency; CalculateFee is called below without it
        // being used.
        var fees = new RegistrationFeeService(null!);
        var tournament = new Tournament
        {
            DefaultFeeAmount = 12m,
            FeeRules = [new RegistrationFeeRule { Label = "Titrés", RuleType = FeeRuleType.FideTitleConcerned, MatchingTitles = [FideTitle.GM], Amount = 0m }],
        };
        var day = new DateOnly(2026, 3, 1);

        // An untitled player matches no rule, so the 12 default fee applies, labelled "Tarif par
        // défaut".
        Assert.Equal((12m, "Tarif par défaut"), fees.CalculateFee(tournament, new Player(), day));
        // A GM matches the rule and gets its amount of 0 and its label.
        Assert.Equal((0m, "Titrés"), fees.CalculateFee(tournament, new Player { FideTitle = FideTitle.GM }, day));
    }

    [Fact]
    public void Pairings_print_by_board_or_by_name_and_name_tents_hold_every_player()
    {
        // Club is "Club " plus the last name, so the name tents can be checked for club text.
        TournamentRegistration Reg(string last, int elo) =>
            new() { Player = new Player { LastName = last, FirstName = "Test", Club = "Club " + last }, EloAtRegistration = elo };
        var (zulu, alpha, mike) = (Reg("ZULU", 2100), Reg("ALPHA", 1900), Reg("MIKE", 1500));
        var tournament = new Tournament { Name = "Open test", Registrations = [zulu, alpha, mike] };
        var round = new Round
        {
            RoundNumber = 1, ByeRegistrationId = mike.Id,
            Games = [new Game { Board = 1, WhiteRegistration = zulu, BlackRegistration = alpha, Result = GameResult.BlackWin }],
        };
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        // false prints by board: white (ZULU) comes before black (ALPHA), followed by the result
        // and the bye line.
        var byBoard = PdfTests.PageText(File.ReadAllBytes(PdfExportService.ExportPairings(tournament, round, false, folder)));
        Assert.True(byBoard.IndexOf("(ZULU Test)") < byBoard.IndexOf("(ALPHA Test)"));
        Assert.Contains("(0 - 1)", byBoard);
        Assert.Contains("(Exempt)", byBoard);

        // true prints one line per player, sorted by name.
        var byName = PdfTests.PageText(File.ReadAllBytes(PdfExportService.ExportPairings(tournament, round, true, folder)));
        // Une ligne par joueur, le nom en tête : ALPHA (contre ZULU), MIKE (exempt), ZULU (contre ALPHA).
        Assert.True(byName.IndexOf("(ALPHA Test)") < byName.IndexOf("(MIKE Test)"));
        // LastIndexOf is used because ZULU first appears on ALPHA's line as the opponent; only
        // ZULU's own line comes after MIKE.
        Assert.True(byName.IndexOf("(MIKE Test)") < byName.LastIndexOf("(ZULU Test)"));

        // Once withdrawn, MIKE must be left off the name tents.
        mike.Status = RegistrationStatus.Withdrawn;
        var tents = PdfTests.PageText(File.ReadAllBytes(PdfExportService.ExportNameTents(tournament, 12f, 4f, folder)));
        Assert.Contains("(ALPHA Test)", tents);
        Assert.Contains("(Club ZULU)", tents);
        Assert.DoesNotContain("(MIKE Test)", tents);
    }
}
