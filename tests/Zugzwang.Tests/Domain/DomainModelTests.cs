/*
 * Checks the values the domain entities derive. A game's result sets its two scores, its finished
 * and forfeit flags and its two text forms. Certain GameResult members must keep fixed integer
 * values. PlayerInTeamAt picks a registration from a team table number. Registrations fall back
 * through their ratings, and players build a formatted full name. Every test builds its entities
 * in memory, with no database.
 */
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Tests.Domain;

public class DomainModelTests
{
    /// <summary>
    /// Each row gives the result, the white and black scores, the finished and forfeit flags, the
    /// result text and the score text. Only the three forfeits add "(F)" to the result text, and
    /// the score text drops it. A draw shows ½ in the result text but 0.5 in the score text.
    /// NotPlayed is the one unfinished result and shows a dash. DoubleDefeat scores 0 - 0 but is
    /// not a forfeit.
    /// </summary>
    [Theory]
    [InlineData(GameResult.WhiteWin, 1.0, 0.0, true, false, "1 - 0", "1 - 0")]
    [InlineData(GameResult.BlackWin, 0.0, 1.0, true, false, "0 - 1", "0 - 1")]
    [InlineData(GameResult.Draw, 0.5, 0.5, true, false, "½ - ½", "0.5 - 0.5")]
    [InlineData(GameResult.WhiteWinsByForfeit, 1.0, 0.0, true, true, "1 - 0 (F)", "1 - 0")]
    [InlineData(GameResult.BlackWinsByForfeit, 0.0, 1.0, true, true, "0 - 1 (F)", "0 - 1")]
    [InlineData(GameResult.DoubleForfeit, 0.0, 0.0, true, true, "0 - 0 (F)", "0 - 0")]
    [InlineData(GameResult.DoubleDefeat, 0.0, 0.0, true, false, "0 - 0", "0 - 0")]
    [InlineData(GameResult.NotPlayed, 0.0, 0.0, false, false, "—", "0 - 0")]
    public void Game_score_forfeit_finished_and_display_follow_the_result(
        GameResult result, double white, double black, bool finished, bool forfeited, string resultText, string scoreText)
    {
        var game = new Game { Result = result };

        // The rows hold doubles because attribute arguments cannot be decimal constants, so each
        // is cast to decimal before it is compared.
        Assert.Equal((decimal)white, game.WhiteScore);
        Assert.Equal((decimal)black, game.BlackScore);
        Assert.Equal(finished, game.IsFinished());
        Assert.Equal(forfeited, game.IsForfeited);
        Assert.Equal(resultText, game.GetResultDisplay());
        Assert.Equal(scoreText, game.GetScoreDisplay());
    }

    [Fact]
    public void Stored_result_numbers_match_the_cloud_schema()
    {
        // ResultSubmissionPullService convertit l'entier du schéma cloud directement en GameResult.
        Assert.Equal(GameResult.NotPlayed, (GameResult)0);
        // Pinning these integers catches any reordering of the enum, which would silently shift
        // how stored result numbers are read.
        Assert.Equal(GameResult.WhiteWinsByForfeit, (GameResult)4);
        Assert.Equal(GameResult.DoubleForfeit, (GameResult)6);
        Assert.Equal(GameResult.ByeResult, (GameResult)7);
    }

    [Fact]
    public void PlayerInTeamAt_finds_team_members_at_their_board_only()
    {
        // Only fixedBoard2 has a board number. anyBoard is a team member with no board, and
        // outsider is registered but belongs to no team.
        var fixedBoard2 = new TournamentRegistration { BoardNumber = 2 };
        var anyBoard = new TournamentRegistration();
        var outsider = new TournamentRegistration();
        var tournament = new Tournament
        {
            TeamSize = 4,
            Teams = { new Team { Members = { fixedBoard2, anyBoard } } },
            Registrations = { fixedBoard2, anyBoard, outsider },
        };

        // Table 6 = rencontre 2, échiquier 2.
        Assert.Same(fixedBoard2, tournament.PlayerInTeamAt(fixedBoard2.Id, 6));
        // With TeamSize 4, table 3 is board 3 of match 1, which is not fixedBoard2's board, so
        // nothing is found.
        Assert.Null(tournament.PlayerInTeamAt(fixedBoard2.Id, 3));
        // A member without a BoardNumber is accepted at whatever board the table gives, here board
        // 3.
        Assert.Same(anyBoard, tournament.PlayerInTeamAt(anyBoard.Id, 3));
        // Being registered is not enough: a player on no team is not found even at table 1.
        Assert.Null(tournament.PlayerInTeamAt(outsider.Id, 1));
    }

    [Fact]
    public void Tournament_elo_falls_back_to_national_rating_then_zero()
    {
        // The Elo at registration wins over the national rating, the national rating is used when
        // there is no Elo, and 0 is returned when both are missing.
        Assert.Equal(2100, new TournamentRegistration { EloAtRegistration = 2100, NationalRatingAtRegistration = 1900 }.GetTournamentElo());
        Assert.Equal(1900, new TournamentRegistration { NationalRatingAtRegistration = 1900 }.GetTournamentElo());
        Assert.Equal(0, new TournamentRegistration().GetTournamentElo());
        // FullName upper-cases the last name and trims its trailing space before adding the first
        // name.
        Assert.Equal("DUPONT Jean", new Player { LastName = "Dupont ", FirstName = "Jean" }.FullName);
    }
}
