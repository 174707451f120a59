/*
 * Creates and maintains a tournament's rounds. GeneratePairingsAsync loads the whole tournament
 * and then takes one of four paths. Individual and team round robins build every remaining round
 * at once from Berger tables. A team Swiss round runs the engine once per team category. An
 * individual Swiss round builds pairing cards from earlier rounds and runs the chosen engine.
 * NewRound and NewTeamRound turn engine pairing numbers into games keyed by registration id. Each
 * public method opens its own context from the factory and saves before returning. Requested byes
 * can only change while their round does not exist yet.
 */
using Microsoft.EntityFrameworkCore;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Services;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Domain.PairingEngine;
using Zugzwang.Infrastructure.Persistence;
using Zugzwang.Infrastructure.Persistence.Repositories;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Rondes d'un tournoi : appariement de la ronde suivante (moteur choisi dans les paramètres),
/// toutes les rondes d'un coup pour un toutes-rondes (tables de Berger), byes demandés,
/// corrections manuelles, saisie des résultats, clôture et suppression d'une ronde.
/// </summary>
public class RoundService : IRoundService
{
    /// <summary>
    /// Each method creates and disposes its own context from this factory, so no tracked entities
    /// carry over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<ZugzwangDbContext> _factory;

    public RoundService(IDbContextFactory<ZugzwangDbContext> factory) => _factory = factory;

    public async Task<RoundServiceResult> GeneratePairingsAsync(Guid tournamentId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var tournament = await TournamentRepository.LoadAllDataAsync(db, tournamentId, ct);
        if (tournament is null) return Fail("Tournoi introuvable.");

        // A round robin skips this check because all its rounds exist already and are still open;
        // for it, the round-count test in the generator ends the call instead.
        var open = tournament.Rounds.FirstOrDefault(r => r.Status != RoundStatus.Completed);
        if (open is not null && !tournament.IsRoundRobin)
            return Fail($"La ronde {open.RoundNumber} n'est pas terminée.");

        var active = tournament.Registrations.Where(r => r.Status == RegistrationStatus.Active)
            .OrderBy(r => r.PairingNumber).ToList();
        // The next number comes from the highest existing round, not from a count. With rounds 1
        // to 3 it is 4; with no rounds, DefaultIfEmpty gives 0, so it is 1.
        var next = tournament.Rounds.Select(r => r.RoundNumber).DefaultIfEmpty(0).Max() + 1;
        // Team pairing needs both the team flag and at least one team; otherwise the tournament is
        // paired player by player.
        var teams = tournament.IsTeamTournament && tournament.Teams.Count > 0;
        if (tournament.IsRoundRobin)
            return teams ? await GenerateTeamRoundRobinAsync(db, tournament, next, ct)
                : await GenerateRoundRobinAsync(db, tournament, active, next, ct);
        // A TotalRounds of 0 sets no limit on the number of Swiss rounds.
        if (tournament.TotalRounds > 0 && next > tournament.TotalRounds)
            return Done("Toutes les rondes ont été jouées.");
        if (teams)
            return await GenerateTeamRoundAsync(db, tournament, next, ct);

        // Players who asked for a bye in this round are left out of the engine's input. BuildCards
        // credits their RequestedByeScore when later rounds are paired.
        var byes = active.Where(r => r.RequestedByes.Contains(next)).ToList();
        var cards = BuildCards(tournament, active.Except(byes), next);
        var pairing = PairingEngineOptions.CreateEngine().GeneratePairings(new PairingContext { Players = cards });
        if (!pairing.IsValid)
            return Unpaired(pairing);

        // NewRound looks up every pairing number the engine returns in this map, which only holds
        // numbers of the cards passed in.
        var ids = cards.ToDictionary(c => c.PairingNumber, c => c.RegistrationId);
        var round = NewRound(tournament.Id, next, pairing, ids);
        db.Rounds.Add(round);
        await db.SaveChangesAsync(ct);

        // Any card that is neither in a game nor the bye is reported by name, even though the
        // round has already been saved.
        var placed = round.Games.SelectMany(g => new[] { g.WhiteRegistrationId, g.BlackRegistrationId })
            .Append(round.ByeRegistrationId ?? Guid.Empty).ToHashSet();
        return new RoundServiceResult
        {
            Success = true,
            Round = round,
            Warnings = pairing.Warnings,
            UnpairedPlayerNames = cards.Where(c => !placed.Contains(c.RegistrationId)).Select(c => c.PlayerName).ToList(),
        };
    }

    /// <summary>
    /// Toutes les rondes restantes d'après les tables de Berger (joueurs numérotés dans l'ordre des
    /// numéros d'appariement) ; aller-retour quand le tournoi prévoit deux cycles.
    /// </summary>
    private static async Task<RoundServiceResult> GenerateRoundRobinAsync(
        ZugzwangDbContext db, Tournament tournament, List<TournamentRegistration> players, int next, CancellationToken ct)
    {
        // The table count depends only on the number of active players. If the tables have no
        // round left for number next, nothing is created.
        var tables = BergerTables(tournament, players.Count);
        if (next > tables.Count) return Done("Toutes les rondes sont déjà appariées.");

        // Players are numbered 1..n in the order of their pairing numbers, because the caller
        // sorted the list, and not by the stored PairingNumber values.
        var ids = players.Select((r, i) => (r.Id, Number: i + 1)).ToDictionary(x => x.Number, x => x.Id);
        // Tables for rounds that already exist are skipped. For example, with rounds 1–2 present
        // (next = 3) and 7 table rounds, rounds 3 to 7 are created.
        var rounds = tables.Skip(next - 1).Select((p, i) => NewRound(tournament.Id, next + i, p, ids)).ToList();
        // TotalRounds is overwritten with the real number of rounds the tables produce.
        tournament.TotalRounds = tables.Count;
        db.Rounds.AddRange(rounds);
        await db.SaveChangesAsync(ct);
        return new RoundServiceResult { Success = true, Round = rounds[0] };
    }

    /// <summary>Tables de Berger de <paramref name="count"/> joueurs ou équipes ; aller-retour quand le tournoi prévoit deux cycles.</summary>
    private static List<PairingResult> BergerTables(Tournament tournament, int count) =>
        BergerTable.Generate(count, tournament.TotalRounds >= 2 * (count % 2 == 0 ? count - 1 : count));

    /// <summary>
    /// Équipes appariables, catégorie par catégorie (au moins deux équipes), chacune numérotée par Elo moyen
    /// décroissant comme les inscriptions : à score égal, la mieux classée passe devant.
    /// </summary>
    private static List<List<Team>> TeamCategories(Tournament tournament) => tournament.Teams
        .OrderByDescending(t => t.AverageEloAtRegistration)
        .GroupBy(t => t.CategoryName).Select(g => g.ToList()).Where(g => g.Count > 1).ToList();

    /// <summary>
    /// Ronde d'un tournoi par équipes : une fiche par équipe (points de match, Elo moyen, couleur au premier
    /// échiquier, équipes déjà rencontrées) appariée par le moteur, catégorie par catégorie ; une équipe
    /// sans adversaire dans sa catégorie ne joue pas la ronde.
    /// </summary>
    private static async Task<RoundServiceResult> GenerateTeamRoundAsync(
        ZugzwangDbContext db, Tournament tournament, int next, CancellationToken ct)
    {
        // Match points come from the standings helper; a team with no entry starts from 0.
        var scores = TeamStandingsHelper.Compute(tournament).ToDictionary(s => s.TeamId, s => s.TeamScore);
        var warnings = new List<string>();
        var pairings = new List<(PairingResult, List<Team>)>();
        // Each item holds the team matches of one earlier round.
        var history = tournament.Rounds.Where(r => r.RoundNumber < next).Select(r => TeamMatchGrouper.Build(tournament, r)).ToList();
        foreach (var teams in TeamCategories(tournament))
        {
            var cards = teams.Select((t, i) => new PlayerPairingCard
            {
                RegistrationId = t.Id, PairingNumber = i + 1, PlayerName = t.Name,
                Score = scores.GetValueOrDefault(t.Id), Elo = t.AverageEloAtRegistration,
            }).ToList();
            foreach (var matches in history)
            {
                foreach (var card in cards)
                {
                    // A team without a match in an earlier round is marked as having had a bye,
                    // and that round's colour is left empty.
                    var match = matches.FirstOrDefault(m => m.TeamWhiteId == card.RegistrationId || m.TeamBlackId == card.RegistrationId);
                    card.HasHadBye |= match is null;
                    card.ColorHistory.Add(match is null ? null : match.TeamWhiteId == card.RegistrationId ? PieceColor.White : PieceColor.Black);
                    // An opponent is recorded only if it belongs to the same category's card list.
                    var opponent = cards.FirstOrDefault(c => c != card && (c.RegistrationId == match?.TeamWhiteId || c.RegistrationId == match?.TeamBlackId));
                    if (opponent is not null) card.OpponentPairingNumbers.Add(opponent.PairingNumber);
                }
            }
            // The engine runs once per category. If any category fails, the method returns before
            // anything is saved, even for categories already paired.
            var pairing = PairingEngineOptions.CreateEngine().GeneratePairings(new PairingContext { Players = cards });
            if (!pairing.IsValid)
                return Unpaired(pairing);
            warnings.AddRange(pairing.Warnings);
            pairings.Add((pairing, teams));
        }

        var round = NewTeamRound(tournament, next, pairings);
        db.Rounds.Add(round);
        await db.SaveChangesAsync(ct);
        return new RoundServiceResult { Success = true, Round = round, Warnings = warnings };
    }

    /// <summary>
    /// Toutes-rondes par équipes : les tables de Berger de chaque catégorie apparient ses équipes (numérotées
    /// comme en suisse), toutes les rondes restantes d'un coup ; l'équipe exempte ne joue pas la ronde.
    /// </summary>
    private static async Task<RoundServiceResult> GenerateTeamRoundRobinAsync(
        ZugzwangDbContext db, Tournament tournament, int next, CancellationToken ct)
    {
        // Each category gets Berger tables sized by its own number of teams.
        var categories = TeamCategories(tournament).Select(teams => (Tables: BergerTables(tournament, teams.Count), Teams: teams)).ToList();
        // The tournament runs as many rounds as the longest category needs. With categories of 4
        // and 5 teams, that is 5 rounds. With no pairable category, count is 0 and the call ends
        // at once.
        var count = categories.Select(c => c.Tables.Count).DefaultIfEmpty(0).Max();
        if (next > count) return Done("Toutes les rondes sont déjà appariées.");

        // Covers rounds next through count. A category whose tables are shorter has no matches in
        // the later rounds.
        var rounds = Enumerable.Range(next, count - next + 1).Select(n => NewTeamRound(tournament, n,
            categories.Where(c => n <= c.Tables.Count).Select(c => (c.Tables[n - 1], c.Teams)))).ToList();
        tournament.TotalRounds = count;
        db.Rounds.AddRange(rounds);
        await db.SaveChangesAsync(ct);
        return new RoundServiceResult { Success = true, Round = rounds[0] };
    }

    /// <summary>
    /// Ronde par équipes d'après l'appariement des équipes de chaque catégorie (numéros = rang dans la liste) :
    /// l'échiquier i d'une équipe joue l'échiquier i de l'autre, couleurs alternées, tables numérotées à la
    /// suite d'une rencontre à l'autre.
    /// </summary>
    private static Round NewTeamRound(Tournament tournament, int number, IEnumerable<(PairingResult Pairing, List<Team> Teams)> categories)
    {
        // Board count per match is TeamSize, or the largest roster when it is unset. The callers
        // only reach this line when the tournament has at least one team.
        var size = tournament.TeamSize ?? tournament.Teams.Max(t => t.Members.Count);
        var round = new Round { TournamentId = tournament.Id, RoundNumber = number, Status = RoundStatus.Paired };
        var offset = 0;
        foreach (var (pairing, teams) in categories)
            foreach (var match in pairing.Pairings.OrderBy(p => p.Board))
            {
                // Members are taken in board order, with an unset board counting as 0.
                var white = teams[match.WhitePairingNumber - 1].Members.OrderBy(m => m.BoardNumber ?? 0).Take(size);
                var black = teams[match.BlackPairingNumber - 1].Members.OrderBy(m => m.BoardNumber ?? 0).Take(size);
                // Zip stops at the shorter roster. Games alternate colours: the first team's
                // player has White on the first, third and later odd boards of the match. The bye
                // team from the pairing result gets no game.
                round.Games.AddRange(white.Zip(black).Select((p, i) => new Game
                {
                    Board = offset + i + 1,
                    WhiteRegistrationId = i % 2 == 0 ? p.First.Id : p.Second.Id,
                    BlackRegistrationId = i % 2 == 0 ? p.Second.Id : p.First.Id,
                }));
                // The offset always grows by the full size, so a short roster leaves gaps. With
                // size 4 and 3 players on one side, the match fills boards 1–3 and the next match
                // starts at board 5.
                offset += size;
            }
        return round;
    }

    /// <summary>
    /// Boards are renumbered 1..n in the engine's board order. The bye is mapped through the same
    /// map as the games.
    /// </summary>
    private static Round NewRound(Guid tournamentId, int number, PairingResult pairing, Dictionary<int, Guid> ids) => new()
    {
        TournamentId = tournamentId,
        RoundNumber = number,
        Status = RoundStatus.Paired,
        ByeRegistrationId = pairing.ByePlayerPairingNumber is { } bye ? ids[bye] : null,
        Games = pairing.Pairings.OrderBy(p => p.Board).Select((p, i) => new Game
        {
            Board = i + 1,
            WhiteRegistrationId = ids[p.WhitePairingNumber],
            BlackRegistrationId = ids[p.BlackPairingNumber],
        }).ToList(),
    };

    /// <summary>
    /// Fiches d'appariement avant la ronde <paramref name="roundNumber"/> : score (parties, exempt,
    /// byes demandés, points virtuels des rondes accélérées), couleurs, adversaires et exemption.
    /// </summary>
    private static List<PlayerPairingCard> BuildCards(Tournament tournament, IEnumerable<TournamentRegistration> registrations, int roundNumber)
    {
        // Earlier rounds are sorted so that ColorHistory is in round order.
        var previous = tournament.Rounds.Where(r => r.RoundNumber < roundNumber).OrderBy(r => r.RoundNumber).ToList();
        // This map covers all registrations, including inactive ones, so an earlier opponent who
        // later withdrew still resolves to a number.
        var numbers = tournament.Registrations.ToDictionary(r => r.Id, r => r.PairingNumber);
        // Virtual points apply only while the round number is within the accelerated rounds.
        var accelerated = tournament.AcceleratedPairing is { Enabled: true } ap && roundNumber <= ap.AcceleratedRounds;
        var activeNumbers = tournament.Registrations.Where(r => r.Status == RegistrationStatus.Active)
            .Select(r => r.PairingNumber).ToList();

        return registrations.Select(reg =>
        {
            var card = new PlayerPairingCard
            {
                RegistrationId = reg.Id,
                PairingNumber = reg.PairingNumber,
                PlayerName = reg.Player?.FullName ?? $"#{reg.PairingNumber}",
                Elo = reg.GetTournamentElo(),
                Title = reg.TitleAtRegistration,
            };
            foreach (var round in previous)
            {
                var game = round.Games.FirstOrDefault(g => g.WhiteRegistrationId == reg.Id || g.BlackRegistrationId == reg.Id);
                // A round without a game adds an empty colour. The assigned bye scores ByeValue
                // and counts as a bye. A requested bye scores RequestedByeScore but does not set
                // HasHadBye.
                if (game is null)
                {
                    card.ColorHistory.Add(null);
                    if (round.ByeRegistrationId == reg.Id)
                    {
                        card.Score += round.ByeValue;
                        card.HasHadBye = true;
                    }
                    else if (reg.RequestedByes.Contains(round.RoundNumber))
                        card.Score += tournament.RequestedByeScore;
                    continue;
                }
                var white = game.WhiteRegistrationId == reg.Id;
                card.ColorHistory.Add(white ? PieceColor.White : PieceColor.Black);
                card.Score += white ? game.WhiteScore : game.BlackScore;
                card.OpponentPairingNumbers.Add(numbers[white ? game.BlackRegistrationId : game.WhiteRegistrationId]);
            }
            // Virtual points only raise the card's score for this pairing; they are never stored.
            if (accelerated)
                card.Score += tournament.AcceleratedPairing!.GetVirtualPoints(reg.PairingNumber, activeNumbers);
            return card;
        }).ToList();
    }

    public async Task<RoundServiceResult> RecordResultAsync(Guid gameId, GameResult result, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var game = await db.Games.FirstOrDefaultAsync(g => g.Id == gameId, ct);
        if (game is null) return Fail("Partie introuvable.");
        game.Result = result;
        await db.SaveChangesAsync(ct);
        return new RoundServiceResult { Success = true };
    }

    public async Task<RoundServiceResult> CompleteRoundAsync(Guid roundId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var round = await db.Rounds.Include(r => r.Games).FirstOrDefaultAsync(r => r.Id == roundId, ct);
        if (round is null) return Fail("Ronde introuvable.");
        // A round can only be closed once every game has a result. The bye is not a game, so it
        // never blocks closing.
        var missing = round.Games.Count(g => g.Result == GameResult.NotPlayed);
        if (missing > 0) return Fail($"Ronde {round.RoundNumber} : {missing} partie(s) sans résultat.");

        round.Status = RoundStatus.Completed;
        await db.SaveChangesAsync(ct);
        return new RoundServiceResult { Success = true, Round = round };
    }

    public Task<RoundServiceResult> RequestByeAsync(Guid registrationId, int roundNumber, CancellationToken ct = default) =>
        ChangeByeAsync(registrationId, roundNumber, true, ct);

    public Task<RoundServiceResult> CancelByeAsync(Guid registrationId, int roundNumber, CancellationToken ct = default) =>
        ChangeByeAsync(registrationId, roundNumber, false, ct);

    /// <summary>Un bye demandé ne se pose ou ne se retire que sur une ronde pas encore appariée.</summary>
    private async Task<RoundServiceResult> ChangeByeAsync(Guid registrationId, int roundNumber, bool requested, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var registration = await db.TournamentRegistrations.FirstOrDefaultAsync(r => r.Id == registrationId, ct);
        if (registration is null) return Fail("Inscription introuvable.");
        // Any existing round with this number, whatever its status, blocks the change.
        if (await db.Rounds.AnyAsync(r => r.TournamentId == registration.TournamentId && r.RoundNumber == roundNumber, ct))
            return Fail($"La ronde {roundNumber} est déjà appariée.");

        // The round is removed first and then added back only when a bye is requested, so
        // repeating a request does not store the round twice.
        registration.RequestedByes.Remove(roundNumber);
        if (requested) registration.RequestedByes.Add(roundNumber);
        await db.SaveChangesAsync(ct);
        return new RoundServiceResult { Success = true };
    }

    /// <summary>Supprime l'appariement de la ronde et celui des rondes suivantes (déjà générées en toutes-rondes).</summary>
    public async Task<RoundServiceResult> DeleteCurrentRoundAsync(Guid roundId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var round = await db.Rounds.FirstOrDefaultAsync(r => r.Id == roundId, ct);
        if (round is null) return Fail("Ronde introuvable.");

        // The given round and every round after it are deleted together. This matters for round
        // robins, where later rounds already exist.
        var doomed = await db.Rounds
            .Where(r => r.TournamentId == round.TournamentId && r.RoundNumber >= round.RoundNumber)
            .ToListAsync(ct);
        // If any of them is completed, nothing is deleted.
        if (doomed.Any(r => r.Status == RoundStatus.Completed))
            return Fail("Une ronde terminée ne peut pas être supprimée.");

        db.Rounds.RemoveRange(doomed);
        await db.SaveChangesAsync(ct);
        return new RoundServiceResult { Success = true };
    }

    public async Task<RoundServiceResult> SaveManualPairingAsync(
        Guid roundId, IReadOnlyList<ManualPair> pairs, Guid? byeRegistrationId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The nullable projection turns an unknown round id into null instead of an exception.
        var tournamentId = await db.Rounds.Where(r => r.Id == roundId).Select(r => (Guid?)r.TournamentId).FirstOrDefaultAsync(ct);
        var tournament = tournamentId is null ? null : await TournamentRepository.LoadAllDataAsync(db, tournamentId.Value, ct);
        var round = tournament?.Rounds.First(r => r.Id == roundId);
        if (tournament is null || round is null) return Fail("Ronde introuvable.");
        if (round.Status == RoundStatus.Completed)
            return Fail("La ronde est terminée : son appariement ne peut plus être modifié.");

        // Un joueur qui avait demandé un bye mais que l'arbitre fait jouer reste appariable.
        var listed = pairs.SelectMany(p => new[] { p.WhiteRegistrationId, p.BlackRegistrationId })
            .Append(byeRegistrationId ?? Guid.Empty).ToHashSet();
        // Cards hold the active players. Those who asked for a bye in this round are left out
        // unless the arbiter's pairs or bye name them.
        var cards = BuildCards(tournament, tournament.Registrations.Where(r => r.Status == RegistrationStatus.Active
            && (!r.RequestedByes.Contains(round.RoundNumber) || listed.Contains(r.Id))), round.RoundNumber);
        var validation = ManualPairingValidator.Validate(cards,
            pairs.Select(p => new ManualPairInput(p.WhiteRegistrationId, p.BlackRegistrationId)).ToList(), byeRegistrationId);
        var result = new RoundServiceResult
        {
            Success = validation.IsValid,
            Errors = validation.Errors,
            Warnings = validation.Warnings,
            UnpairedPlayerNames = validation.UnpairedNames,
        };
        // An invalid pairing returns the validator's errors and leaves the stored games unchanged.
        if (!validation.IsValid) return result;

        // Existing games are all replaced, together with any results already entered, and boards
        // are numbered in the order of the given pairs.
        db.Games.RemoveRange(round.Games.ToList());
        db.Games.AddRange(pairs.Select((p, i) => new Game
        {
            RoundId = round.Id,
            Board = i + 1,
            WhiteRegistrationId = p.WhiteRegistrationId,
            BlackRegistrationId = p.BlackRegistrationId,
        }));
        round.ByeRegistrationId = byeRegistrationId;
        await db.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>Appariement impossible : la raison du moteur (souvent un simple avertissement) devient l'erreur affichée.</summary>
    private static RoundServiceResult Unpaired(PairingResult pairing) =>
        new() { Errors = [.. pairing.Errors, .. pairing.Warnings] };

    private static RoundServiceResult Fail(string error) => new() { Errors = { error } };

    /// <summary>
    /// Done reports success with no new round; the message travels in Warnings.
    /// </summary>
    private static RoundServiceResult Done(string message) => new() { Success = true, Warnings = { message } };
}
