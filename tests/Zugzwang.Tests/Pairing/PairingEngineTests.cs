/*
 * Tests for the two pairing engines, the Berger round-robin table and the manual pairing
 * validator. Swiss tests build pairing cards with Players and With, then ask the engine picked by
 * Engine for one round. They check the result directly or through CheckAndPlay. CheckAndPlay
 * asserts seating, the bye choice and the absence of rematches, then updates the cards as if the
 * round had been played, so a loop can pair the next round from that state. ThreeInARow is then
 * checked on the colour histories built up this way. The mode test changes the static
 * PairingEngineOptions.Mode and puts it back in a finally block.
 */
using Zugzwang.Domain.Enums;
using Zugzwang.Domain.PairingEngine;
using Zugzwang.Domain.PairingEngine.Dutch;

namespace Zugzwang.Tests.Pairing;

public class PairingEngineTests
{
    /// <summary>
    /// Any string other than "dutch" gives the Swiss engine, so the "stable" theory rows run
    /// SwissPairingEngine.
    /// </summary>
    private static IPairingEngine Engine(string kind)
        => kind == "dutch" ? new DutchPairingEngine() : new SwissPairingEngine();

    /// <summary>
    /// Pairing numbers run from 1 to count and Elo drops by 10 per number (J01 2390, J02 2380,
    /// ...), so pairing-number order is also rating order and J01 is the top seed; score, colours
    /// and opponents keep their defaults.
    /// </summary>
    private static List<PlayerPairingCard> Players(int count) => Enumerable.Range(1, count)
        .Select(i => new PlayerPairingCard { PairingNumber = i, PlayerName = $"J{i:00}", Elo = 2400 - 10 * i })
        .ToList();

    /// <summary>
    /// Changes the card in place and returns it, so a call can be chained. Each character of colors
    /// is one played round: 'W' gives White and any other character gives Black, and an empty
    /// string leaves no history.
    /// </summary>
    private static PlayerPairingCard With(PlayerPairingCard p, decimal score, string colors, params int[] opponents)
    {
        p.Score = score;
        p.ColorHistory = colors.Select(c => (PieceColor?)(c == 'W' ? PieceColor.White : PieceColor.Black)).ToList();
        // Replaces any earlier opponent set instead of adding to it.
        p.OpponentPairingNumbers = opponents.ToHashSet();
        return p;
    }

    /// <summary>Verifie les regles d'une ronde puis la joue (resultats varies, exempt : 1 point).</summary>
    private static void CheckAndPlay(List<PlayerPairingCard> players, PairingResult result, int round)
    {
        // Lookup used to update both players of a game by pairing number; ToDictionary throws if
        // two cards share a number.
        var byNumber = players.ToDictionary(p => p.PairingNumber);
        // White, black and bye numbers are gathered so that sorted comparison with all pairing
        // numbers catches a missing player as well as a player seated twice.
        var seated = result.Pairings.SelectMany(g => new[] { g.WhitePairingNumber, g.BlackPairingNumber })
            .Concat(result.ByePlayerPairingNumber is { } b ? new[] { b } : []).ToList();
        Assert.Equal(players.Select(p => p.PairingNumber).Order(), seated.Order());

        // With an odd count, the expected bye is the lowest-ranked player without a bye yet,
        // ranked by score then Elo. Among seven fresh players all on 0, J07 has the lowest Elo
        // (2330) and gets it. Last throws if every player has already had a bye.
        if (players.Count % 2 == 1)
        {
            var expectedBye = players.Where(p => !p.HasHadBye)
                .OrderByDescending(p => p.Score).ThenByDescending(p => p.Elo).Last();
            Assert.Equal(expectedBye.PairingNumber, result.ByePlayerPairingNumber);
            // The bye point is recorded before the games are scored, so later rounds rank with it.
            expectedBye.HasHadBye = true;
            expectedBye.Score += 1;
        }

        // Every player gets a new null slot, so the bye player keeps an unplayed entry for this
        // round; ThreeInARow drops nulls.
        foreach (var p in players)
            p.ColorHistory.Add(null);
        foreach (var g in result.Pairings)
        {
            var (w, bl) = (byNumber[g.WhitePairingNumber], byNumber[g.BlackPairingNumber]);
            // Checked before this game's opponents are added below, so it only sees earlier
            // rounds.
            Assert.False(w.HasPlayedAgainst(bl.PairingNumber), $"revanche {w.PairingNumber}-{bl.PairingNumber}");
            w.ColorHistory[^1] = PieceColor.White;
            bl.ColorHistory[^1] = PieceColor.Black;
            w.OpponentPairingNumbers.Add(bl.PairingNumber);
            bl.OpponentPairingNumbers.Add(w.PairingNumber);
            // Deterministic but varied result: 0 is a white win, 1 a draw, 2 a black win. For J01
            // against J02 in round 1, (1+2+1)%3 = 1, a draw worth half a point each.
            var outcome = (w.PairingNumber + bl.PairingNumber + round) % 3;
            w.Score += outcome == 0 ? 1 : outcome == 1 ? 0.5m : 0;
            bl.Score += outcome == 2 ? 1 : outcome == 1 ? 0.5m : 0;
        }
    }

    private static bool ThreeInARow(PlayerPairingCard p)
    {
        // Null entries for byes are removed, so three equal colours separated by a bye still count
        // as consecutive.
        var played = p.ColorHistory.Where(c => c != null).ToList();
        // Each index from 2 on is compared with the two before it; Math.Max keeps the range count
        // at zero for fewer than three games.
        return Enumerable.Range(2, Math.Max(0, played.Count - 2)).Any(i => played[i] == played[i - 1] && played[i] == played[i - 2]);
    }

    [Theory]
    [InlineData("dutch")]
    [InlineData("stable")]
    public void Sept_joueurs_sur_trois_rondes_sans_revanche_un_exempt_et_pas_trois_fois_la_meme_couleur(string kind)
    {
        var players = Players(7);
        for (int round = 1; round <= 3; round++)
        {
            // A new engine each round; state carries over only through the cards that CheckAndPlay
            // changes.
            var result = Engine(kind).GeneratePairings(new PairingContext { Players = players });
            Assert.True(result.IsValid);
            // Seven players give three games and one bye per round.
            Assert.Equal(3, result.Pairings.Count);
            // Premiere ronde : le mieux classe de la table a les Blancs au 1er echiquier, puis alternance.
            if (round == 1)
                Assert.Equal([true, false, true], result.Pairings.OrderBy(g => g.Board).Select(g => g.WhitePairingNumber < g.BlackPairingNumber));
            CheckAndPlay(players, result, round);
        }
        // After three rounds, no player may have had the same colour three times running.
        Assert.DoesNotContain(players, ThreeInARow);
    }

    [Fact]
    public void Le_moteur_stable_donne_l_exempt_au_moins_bien_classe_a_l_Elo_quel_que_soit_l_ordre_d_inscription()
    {
        var players = Players(3);
        foreach (var p in players) p.Elo = 1300 + 100 * p.PairingNumber; // le 1er inscrit a l'Elo le plus bas
        var result = new SwissPairingEngine().GeneratePairings(new PairingContext { Players = players });
        // All scores are 0 and pairing number 1 has the lowest Elo (1400), so it takes the bye
        // although it registered first.
        Assert.Equal(1, result.ByePlayerPairingNumber);
    }

    [Fact]
    public void Le_moteur_stable_remonte_l_exempt_quand_le_dernier_laisserait_une_revanche()
    {
        // BLANC 1 point a deja joue LEGRAND ; FAURE exempt laisserait BLANC - LEGRAND.
        var blanc = new PlayerPairingCard { PairingNumber = 5, PlayerName = "BLANC", Elo = 1735, Score = 1, OpponentPairingNumbers = [3] };
        var legrand = new PlayerPairingCard { PairingNumber = 3, PlayerName = "LEGRAND", Elo = 2060, OpponentPairingNumbers = [5] };
        var faure = new PlayerPairingCard { PairingNumber = 4, PlayerName = "FAURE", Elo = 1985, OpponentPairingNumbers = [2] };
        var result = new SwissPairingEngine().GeneratePairings(new PairingContext { Players = [blanc, legrand, faure] });
        // With number 3 out, numbers 4 and 5 have not met, so the expected single game is between
        // them and no warning is raised.
        Assert.Equal(3, result.ByePlayerPairingNumber);
        var game = Assert.Single(result.Pairings);
        Assert.Equal([4, 5], new[] { game.WhitePairingNumber, game.BlackPairingNumber }.Order());
        Assert.Empty(result.Warnings);
    }

    [Fact]
    public void Le_mode_choisit_le_moteur()
    {
        // Mode is static and shared with other tests, so it is saved and restored in finally even
        // when an assertion fails.
        var saved = PairingEngineOptions.Mode;
        try
        {
            PairingEngineOptions.Mode = PairingEngineMode.FideBeta;
            Assert.IsType<DutchPairingEngine>(PairingEngineOptions.CreateEngine());
            PairingEngineOptions.Mode = PairingEngineMode.Stable;
            Assert.IsType<SwissPairingEngine>(PairingEngineOptions.CreateEngine());
        }
        finally
        {
            PairingEngineOptions.Mode = saved;
        }
    }

    [Theory]
    [InlineData("dutch")]
    [InlineData("stable")]
    public void Les_couleurs_absolues_imposent_une_transposition(string kind)
    {
        // A et C ont eu deux fois les Blancs, B et D deux fois les Noirs : A-C et B-D leur donneraient une 3e fois.
        var players = Players(4);
        With(players[0], 2, "WW"); With(players[1], 2, "BB"); With(players[2], 2, "WW"); With(players[3], 2, "BB");
        var result = Engine(kind).GeneratePairings(new PairingContext { Players = players });
        // The round number only varies the scores; what matters here is the rematch check in
        // CheckAndPlay and the colour check below.
        CheckAndPlay(players, result, 3);
        Assert.DoesNotContain(players, ThreeInARow);
    }

    [Theory]
    [InlineData("dutch")]
    [InlineData("stable")]
    public void Un_groupe_qui_ne_peut_s_apparier_sans_revanche_descend(string kind)
    {
        // Les deux seuls joueurs a 2 points se sont deja rencontres ; 7 joueurs : l'exempt ne peut etre J07 (deja exempt).
        var players = Players(7);
        With(players[0], 2, "WB", 2, 3); With(players[1], 2, "BW", 1, 4);
        With(players[2], 1, "BW", 5, 1); With(players[3], 1, "WB", 6, 2);
        With(players[4], 1, "WB", 3); With(players[5], 1, "BW", 4);
        // With returns the card, so the bye flag is set on number 7 in the same statement;
        // otherwise the bye rule would pick it as the lowest player.
        With(players[6], 0, "B").HasHadBye = true;
        var result = Engine(kind).GeneratePairings(new PairingContext { Players = players });
        // Numbers 1 and 2 are on 2 points, 3 to 6 on 1, and 7 is excluded, so the lowest-Elo
        // player of the 1-point group, number 6, is the expected bye.
        Assert.Equal(6, result.ByePlayerPairingNumber);
        // Number 6 is removed and the bye dropped from the result, so CheckAndPlay sees six
        // players and skips the bye rule. It then checks only seating and rematches; its score
        // updates are not used afterwards.
        CheckAndPlay(players.Where(p => p.PairingNumber != 6).ToList(), new PairingResult { Pairings = result.Pairings }, 3);
        Assert.Equal(3, result.Pairings.Count);
    }

    [Theory]
    [InlineData("dutch")]
    [InlineData("stable")]
    public void Les_deux_derniers_deja_rencontres_font_defaire_une_table_plus_haut(string kind)
    {
        var players = Players(6);
        // Numbers 1 to 4 are on 2 points with alternating colours and no recorded opponents.
        // Numbers 5 and 6 are on 0 and have already met. If the top four paired only among
        // themselves, 5 and 6 would face each other again, which CheckAndPlay rejects.
        foreach (var p in players.Take(4))
            With(p, 2, p.PairingNumber % 2 == 0 ? "WB" : "BW");
        With(players[4], 0, "WB", 6); With(players[5], 0, "BW", 5);
        var result = Engine(kind).GeneratePairings(new PairingContext { Players = players });
        CheckAndPlay(players, result, 3);
    }

    [Fact]
    public void Grand_groupe_le_premier_joueur_deja_rencontre_le_haut_de_S2()
    {
        // 20 joueurs a 1 point : J01 a deja joue J11, J12, J13 ; S2 a 10 joueurs (10! transpositions).
        var players = Players(20);
        foreach (var p in players)
            With(p, 1, p.PairingNumber % 2 == 0 ? "W" : "B");
        // Overwrites the opponents set by With, so only J01 has a history; the expected partner is
        // 14, the first S2 player it has not met.
        players[0].OpponentPairingNumbers = [11, 12, 13];
        var result = new DutchPairingEngine().GeneratePairings(new PairingContext { Players = players });
        CheckAndPlay(players, result, 2);
        Assert.Contains(result.Pairings, g => new[] { g.WhitePairingNumber, g.BlackPairingNumber }.Order().SequenceEqual([1, 14]));
    }

    [Fact]
    public void Echange_simple_le_plus_proche_d_abord()
    {
        // J01 a deja joue J04-J06, J02 J05-J06 : S1/S2 et l'echange J03-J04 echouent ;
        // J03-J05 (ecart 2) passe avant J02-J05 (ecart 3).
        var players = Players(6);
        foreach (var p in players)
            With(p, 1, "");
        players[0].OpponentPairingNumbers = [4, 5, 6];
        players[1].OpponentPairingNumbers = [5, 6];
        var result = new DutchPairingEngine().GeneratePairings(new PairingContext { Players = players });
        // Each game becomes a sorted pair and the games are sorted by their lower number, so the
        // check ignores colours and board order.
        Assert.Equal([[1, 3], [2, 4], [5, 6]], result.Pairings
            .Select(g => new[] { g.WhitePairingNumber, g.BlackPairingNumber }.Order().ToArray()).OrderBy(g => g[0]));
    }

    [Theory]
    [InlineData(6, false, 5)]
    [InlineData(5, false, 5)]
    [InlineData(4, true, 6)]
    public void Berger_chaque_paire_se_rencontre_une_fois_par_cycle(int count, bool doubleRoundRobin, int rounds)
    {
        // Rows: 6 players give 5 rounds; 5 players get a bye each round, also 5 rounds; 4 players
        // in a double round robin give 2 × 3 = 6 rounds.
        var table = BergerTable.Generate(count, doubleRoundRobin);
        Assert.Equal(rounds, table.Count);
        foreach (var round in table)
        {
            var seated = round.Pairings.SelectMany(g => new[] { g.WhitePairingNumber, g.BlackPairingNumber })
                .Concat(round.ByePlayerPairingNumber is { } b ? new[] { b } : []);
            // Every round seats each player once, bye included.
            Assert.Equal(Enumerable.Range(1, count), seated.Order());
        }
        // Games are grouped by unordered pair, so both legs of a double round robin fall in one
        // group.
        var meetings = table.SelectMany(r => r.Pairings)
            .GroupBy(g => (Math.Min(g.WhitePairingNumber, g.BlackPairingNumber), Math.Max(g.WhitePairingNumber, g.BlackPairingNumber)));
        // count*(count-1)/2 distinct pairs (15 for 6, 10 for 5, 6 for 4) means every pair meets.
        Assert.Equal(count * (count - 1) / 2, meetings.Count());
        // Aller-retour : chaque paire deux fois, une fois avec chaque couleur.
        Assert.All(meetings, m => Assert.Equal(doubleRoundRobin ? 2 : 1, m.Select(g => g.WhitePairingNumber).Distinct().Count()));
        if (count % 2 == 1)
            Assert.Equal(Enumerable.Range(1, count), table.Select(r => r.ByePlayerPairingNumber!.Value).Order());
    }
}

public class ManualPairingValidatorTests
{
    [Fact]
    public void Appariement_manuel_erreurs_bloquantes_et_avertissements_revanche_et_couleur()
    {
        // Local factory with one played colour and a set of opponents; each card gets a new
        // RegistrationId, which the validator calls use to name players.
        PlayerPairingCard Card(int n, PieceColor last, params int[] opponents) => new()
        {
            RegistrationId = Guid.NewGuid(), PairingNumber = n, PlayerName = $"J{n}",
            ColorHistory = [last], OpponentPairingNumbers = opponents.ToHashSet()
        };
        // Cards 1 and 2 have already met; cards 3 and 4 both last played Black.
        var cards = new List<PlayerPairingCard> { Card(1, PieceColor.Black, 2), Card(2, PieceColor.White, 1), Card(3, PieceColor.Black), Card(4, PieceColor.Black) };
        var id = cards.Select(c => c.RegistrationId).ToArray();

        // Games are given as pairs of registration ids; the third argument is null here and an id
        // in the next call.
        var ok = Zugzwang.Application.Services.ManualPairingValidator.Validate(cards, [new(id[0], id[1]), new(id[2], id[3])], null);
        Assert.True(ok.IsValid);
        Assert.Equal(2, ok.Warnings.Count); // J1-J2 revanche ; J3 et J4 attendent tous deux les Blancs

        // Pairs only cards 1 and 3 and passes card 1's id as the third argument; the test expects
        // a blocking error, not just warnings.
        var bad = Zugzwang.Application.Services.ManualPairingValidator.Validate(cards, [new(id[0], id[2])], id[0]);
        Assert.False(bad.IsValid);
    }
}
