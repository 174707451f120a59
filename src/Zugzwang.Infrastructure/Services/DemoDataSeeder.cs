/*
 * Builds a demo rapid Swiss tournament in two phases. First, one database context creates or
 * reuses twelve players, registers them and saves everything with a single SaveChanges. Then the
 * round service pairs three rounds, records a result for each game and closes each round. The
 * tournament must be saved before the loop, because the round service looks it up by id through
 * the same context factory.
 */
using Microsoft.EntityFrameworkCore;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Persistence;
using Zugzwang.Infrastructure.Persistence.Repositories;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Tournoi de démonstration : un open suisse de douze joueurs fictifs (clubs, dates de naissance,
/// départages) dont les trois premières rondes sont appariées par le moteur, jouées et closes.
/// </summary>
public class DemoDataSeeder : IDemoDataSeeder
{
    /// <summary>
    /// Only three of the seven rounds set in TotalRounds are played, so the demo opens with four
    /// rounds still to pair.
    /// </summary>
    private const int PlayedRounds = 3;

    /// <summary>
    /// Rows are listed by descending Elo, and their order sets the pairing numbers: the first row
    /// gets number 1 and the last gets 12.
    /// </summary>
    private static readonly (string Last, string First, int Elo, string Club, int BirthYear, Gender Gender)[] DemoPlayers =
    [
        ("MARCHAND", "Hélène", 2215, "Échiquier Lyonnais", 1988, Gender.Female),
        ("ROUSSEL", "Bastien", 2140, "Échiquier Lyonnais", 1995, Gender.Male),
        ("LEGRAND", "Camille", 2060, "Cercle de Bron", 2001, Gender.Female),
        ("FAURE", "Mathieu", 1985, "Cercle de Bron", 1979, Gender.Male),
        ("BONNET", "Julien", 1910, "Tour Prends Garde", 1969, Gender.Male),
        ("GIRAUD", "Inès", 1850, "Tour Prends Garde", 2010, Gender.Female),
        ("MERCIER", "Hugo", 1790, "Échiquier Lyonnais", 2012, Gender.Male),
        ("BLANC", "Sophie", 1735, "Cercle de Bron", 1958, Gender.Female),
        ("GUERIN", "Théo", 1660, "Tour Prends Garde", 2014, Gender.Male),
        ("BOYER", "Lucie", 1590, "Échiquier Lyonnais", 2013, Gender.Female),
        ("CHEVALIER", "Paul", 1510, "Cercle de Bron", 1950, Gender.Male),
        ("ROBIN", "Emma", 1430, "Tour Prends Garde", 2015, Gender.Female),
    ];

    private readonly IDbContextFactory<ZugzwangDbContext> _factory;
    private readonly RoundService _rounds;

    public DemoDataSeeder(IDbContextFactory<ZugzwangDbContext> factory)
    {
        _factory = factory;
        // The round service is built here on the same factory, not injected, so the seeder and the
        // pairing code work against the same database.
        _rounds = new RoundService(factory);
    }

    public async Task<Guid> SeedDemoTournamentAsync(CancellationToken ct = default)
    {
        var tournament = new Tournament
        {
            Name = "Open de démonstration",
            City = "Lyon",
            ChiefArbiter = "Arbitre de démonstration",
            StartDate = DateOnly.FromDateTime(DateTime.Today),
            TotalRounds = 7,
            TournamentType = TournamentType.Rapid,
            AgeCategorySystem = AgeCategorySystem.Ffe,
            TiebreakRules = [TiebreakType.BuchholzCut1, TiebreakType.Buchholz, TiebreakType.PerformanceRating],
        };

        // Player lookups, new players and the tournament with its registrations all go through
        // this one context and are saved together at the end of the block.
        await using (var db = await _factory.CreateDbContextAsync(ct))
        {
            var number = 1;
            foreach (var (last, first, elo, club, year, gender) in DemoPlayers)
            {
                // Une fiche déjà créée par une démonstration précédente est réutilisée.
                var player = await db.Players.FirstOrDefaultAsync(p => p.LastName == last && p.FirstName == first, ct)
                             ?? db.Players.Add(new Player
                             {
                                 LastName = last, FirstName = first, Club = club, Gender = gender,
                                 Federation = "FRA", NationalRating = elo, EloRapid = elo,
                                 BirthDate = new DateOnly(year, 1, 1), BirthDateIsYearOnly = true,
                             }).Entity;
                // number++ hands out 1, 2, 3 and so on, in the order of DemoPlayers.
                var registration = new TournamentRegistration
                {
                    TournamentId = tournament.Id, PlayerId = player.Id, PairingNumber = number++,
                    IsPaid = true, IsCheckedIn = true,
                };
                // Ratings are applied for the tournament's Rapid type before the registration is
                // attached to the tournament.
                PlayerRepository.ApplyRatings(registration, player, tournament.TournamentType);
                tournament.Registrations.Add(registration);
            }
            db.Tournaments.Add(tournament);
            await db.SaveChangesAsync(ct);
        }

        // Résultats déterministes : le mieux classé gagne, nulle entre joueurs proches.
        for (var i = 0; i < PlayedRounds; i++)
        {
            var pairing = await _rounds.GeneratePairingsAsync(tournament.Id, ct);
            // If the engine produces no round, seeding stops early, and the tournament id is still
            // returned with fewer rounds played.
            if (pairing.Round is null) break;
            foreach (var game in pairing.Round.Games)
            {
                // diff is white minus black. For example, 2215 against 2140 gives 75, so white
                // wins. A gap of exactly 60 still counts as a decisive result; only a gap strictly
                // under 60, such as 59, gives a draw.
                var diff = game.WhiteRegistration.GetTournamentElo() - game.BlackRegistration.GetTournamentElo();
                var result = Math.Abs(diff) < 60 ? GameResult.Draw : diff > 0 ? GameResult.WhiteWin : GameResult.BlackWin;
                await _rounds.RecordResultAsync(game.Id, result, ct);
            }
            // All results are recorded before the round is closed, and the round is closed before
            // the next call to GeneratePairingsAsync.
            await _rounds.CompleteRoundAsync(pairing.Round.Id, ct);
        }
        return tournament.Id;
    }
}
