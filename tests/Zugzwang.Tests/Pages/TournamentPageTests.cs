using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Tests.Tournaments;

namespace Zugzwang.Tests.Pages;

/// <summary>Ce que la page du tournoi fait des joueurs renvoyés par AddPlayerDialog, et le tarif par défaut de son formulaire.</summary>
public class TournamentPageTests
{
    [Fact]
    public async Task Players_chosen_in_the_dialog_are_registered_once_after_the_last_pairing_number_with_the_rating_of_the_rate()
    {
        using var db = new TestDatabase();
        var tournament = await db.CreateTournamentAsync(1, t => t.TournamentType = TournamentType.Rapid);
        var rapid = new Player { LastName = "RAPIDE", FirstName = "Rémi", EloStandard = 1900, EloRapid = 1850, FideTitle = FideTitle.FM };
        var standardOnly = new Player { LastName = "LENT", FirstName = "Léa", EloStandard = 1600 };
        await db.Players.AddRangeAsync([rapid, standardOnly]);
        var alreadyIn = tournament.Registrations[0].PlayerId;
        var service = new TournamentService(db.Factory);

        Assert.Equal(2, await service.RegisterPlayersAsync(tournament.Id, [rapid.Id, alreadyIn, standardOnly.Id, rapid.Id, Guid.NewGuid()]));
        Assert.Equal(0, await service.RegisterPlayersAsync(tournament.Id, [rapid.Id]));

        var registrations = (await db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!.Registrations;
        Assert.Equal([1, 2, 3], registrations.Select(r => r.PairingNumber));
        Assert.Equal(("RAPIDE Rémi", 1850, FideTitle.FM), (registrations[1].Player.FullName, registrations[1].EloAtRegistration, registrations[1].TitleAtRegistration));
        Assert.Equal(("LENT Léa", 1600), (registrations[2].Player.FullName, registrations[2].EloAtRegistration));
        Assert.All(registrations, r => Assert.Equal(RegistrationStatus.Active, r.Status));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RegisterPlayersAsync(Guid.NewGuid(), [rapid.Id]));
    }

    [Fact]
    public void The_default_fee_applies_when_no_rule_matches()
    {
        var fees = new RegistrationFeeService(null!);
        var tournament = new Tournament
        {
            DefaultFeeAmount = 12m,
            FeeRules = [new RegistrationFeeRule { Label = "Titrés", RuleType = FeeRuleType.FideTitleConcerned, MatchingTitles = [FideTitle.GM], Amount = 0m }],
        };
        var day = new DateOnly(2026, 3, 1);

        Assert.Equal((12m, "Tarif par défaut"), fees.CalculateFee(tournament, new Player(), day));
        Assert.Equal((0m, "Titrés"), fees.CalculateFee(tournament, new Player { FideTitle = FideTitle.GM }, day));
    }
}
