/*
 * Checks the team-tournament rules: grouping a round's boards into team matches, turning a match
 * result into match points, and ranking teams. NewTeam builds two-member teams and Board plays the
 * i-th members against each other. In these cases, a board whose players have no team is not
 * grouped into any match. The standings test runs three rounds, the last one still open, and
 * checks match points, Buchholz and the direct-encounter tie-break.
 */
using Zugzwang.Application.Services;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Domain.PairingEngine.Team;

namespace Zugzwang.Tests.Application;

public class TeamRulesTests
{
    private static Team NewTeam(Tournament t, string name, string category = "Open", int elo = 0)
    {
        var team = new Team { Name = name, CategoryName = category, AverageEloAtRegistration = elo };
        for (var i = 0; i < 2; i++)
            team.Members.Add(new TournamentRegistration { TeamId = team.Id, Team = team });
        t.Teams.Add(team);
        return team;
    }

    // Échiquier joué entre le i-ème joueur de chaque équipe, résultat vu des Blancs.
    private static Game Board(int board, Team white, Team black, int i, GameResult result) => new()
    {
        Board = board, Result = result,
        WhiteRegistration = white.Members[i], WhiteRegistrationId = white.Members[i].Id,
        BlackRegistration = black.Members[i], BlackRegistrationId = black.Members[i].Id,
    };

    [Fact]
    public void Rencontres_regroupees_par_equipes_avec_points_et_avancement()
    {
        var t = new Tournament { IsTeamTournament = true, KnockoutAfterRound = 1 };
        var (a, b, c, d) = (NewTeam(t, "A"), NewTeam(t, "B"), NewTeam(t, "C"), NewTeam(t, "D"));
        var loneW = new TournamentRegistration();
        var loneB = new TournamentRegistration();
        var round = new Round
        {
            RoundNumber = 2,
            Games =
            {
                Board(1, a, b, 0, GameResult.WhiteWin),
                Board(2, b, a, 1, GameResult.Draw),               // couleurs inversées au 2e échiquier
                Board(3, c, d, 0, GameResult.WhiteWinsByForfeit),
                Board(4, d, c, 1, GameResult.NotPlayed),
                new Game { Board = 5, WhiteRegistration = loneW, WhiteRegistrationId = loneW.Id, BlackRegistration = loneB, BlackRegistrationId = loneB.Id },
            },
        };

        var matches = TeamMatchGrouper.Build(t, round);
        Assert.Equal(2, matches.Count);
        // A wins board 1 as White and draws board 2 as Black, giving 1.5 − 0.5 with every game
        // finished.
        Assert.Equal(("A", "B", "1.5 - 0.5", TeamMatchOutcome.AllPlayed),
            (matches[0].TeamWhiteName, matches[0].TeamBlackName, matches[0].ScoreDisplay, matches[0].Outcome));
        // The forfeit counts 1 for C, but board 4 is still NotPlayed, so the match is InProgress
        // at 1 − 0.
        Assert.Equal(("C", "D", "1 - 0", TeamMatchOutcome.InProgress),
            (matches[1].TeamWhiteName, matches[1].TeamBlackName, matches[1].ScoreDisplay, matches[1].Outcome));

        // Games[3] is board 4, where C plays Black. Its win completes the match at 2 − 0, and
        // because one of its games is a forfeit the outcome becomes AllPlayedByForfeit.
        round.Games[3].Result = GameResult.BlackWin;
        var built = TeamMatchGrouper.Build(t, round);
        Assert.Equal(("C", "2 - 0", TeamMatchOutcome.AllPlayedByForfeit), (built[1].TeamWhiteName, built[1].ScoreDisplay, built[1].Outcome));
        // With KnockoutAfterRound = 1 and four teams, round 2 is labelled Demi-finales, and round
        // 1 gets an empty label.
        Assert.Equal("Demi-finales", TeamMatchGrouper.GetKnockoutRoundLabel(t, round));
        Assert.Equal("", TeamMatchGrouper.GetKnockoutRoundLabel(t, new Round { RoundNumber = 1 }));

        // The last three arguments are the points for a win, a draw and a loss, and the result is
        // (team, opponent).
        Assert.Equal((3, 1), TeamMatchResultCalculator.ToTeamScore(TeamMatchResult.Win, 3, 2, 1));
        Assert.Equal((1, 3), TeamMatchResultCalculator.ToTeamScore(TeamMatchResult.Loss, 3, 2, 1));
        Assert.Equal((2, 2), TeamMatchResultCalculator.ToTeamScore(TeamMatchResult.Draw, 3, 2, 1));
    }

    [Fact]
    public void Classement_par_equipes_points_de_match_puis_departages()
    {
        var t = new Tournament { IsTeamTournament = true };
        var (a, b, c, d) = (NewTeam(t, "A"), NewTeam(t, "B", "Jeunes"), NewTeam(t, "C", elo: 1600), NewTeam(t, "D", "Jeunes", 1800));
        t.Rounds.Add(new Round { RoundNumber = 1, Status = RoundStatus.Completed, Games =
        {
            Board(1, a, b, 0, GameResult.WhiteWin), Board(2, a, b, 1, GameResult.WhiteWin),   // A 2-0
            Board(3, c, d, 0, GameResult.WhiteWin), Board(4, c, d, 1, GameResult.BlackWin),   // C-D 1-1
        } });
        t.Rounds.Add(new Round { RoundNumber = 2, Status = RoundStatus.Completed, Games =
        {
            Board(1, a, c, 0, GameResult.WhiteWin), Board(2, a, c, 1, GameResult.Draw),       // A 1.5-0.5
            Board(3, b, d, 0, GameResult.WhiteWin), Board(4, b, d, 1, GameResult.Draw),       // B 1.5-0.5
        } });
        t.Rounds.Add(new Round { RoundNumber = 3, Status = RoundStatus.InProgress, Games =
        {
            Board(1, d, a, 0, GameResult.WhiteWin), Board(2, d, a, 1, GameResult.WhiteWin),   // ronde non close : ignorée
        } });

        // A 3+3, B 1+3, C et D 2+1 avec 1,5 point de partie chacun : le Buchholz (C 9, D 7) les sépare.
        var standings = TeamStandingsHelper.Compute(t);
        Assert.Equal(["A", "B", "C", "D"], standings.Select(s => s.Name));
        // Match points are 3, 2 and 1: A won twice (6), B lost then won (4), and C and D each drew
        // then lost (3).
        Assert.Equal([6, 4, 3, 3], standings.Select(s => s.TeamScore));
        // A's 3.5 comes from 2 + 1.5 game points. A is first in Open (A and C), and D is second in
        // Jeunes behind B.
        Assert.Equal((3.5m, 2, 0, 0, 1), (standings[0].IndividualPointsTotal, standings[0].Wins, standings[0].Draws, standings[0].Losses, standings[0].RankInCategory));
        Assert.Equal((9, 7), (standings[2].TeamBuchholz, standings[3].TeamBuchholz));
        Assert.Equal(2, standings[3].RankInCategory);

        // Confrontation directe nulle : l'Elo moyen départage.
        t.TeamTiebreakRules = [TeamTiebreakType.DirectEncounter];
        // C and D drew 1 − 1, so direct encounter leaves them tied, and D's 1800 average beats C's
        // 1600. Buchholz is no longer in the rule list.
        Assert.Equal(["A", "B", "D", "C"], TeamStandingsHelper.Compute(t).Select(s => s.Name));
        // A tournament given only the teams, with no rounds and IsTeamTournament left unset,
        // yields no standings.
        Assert.Empty(TeamStandingsHelper.Compute(new Tournament { Teams = t.Teams }));
    }
}
