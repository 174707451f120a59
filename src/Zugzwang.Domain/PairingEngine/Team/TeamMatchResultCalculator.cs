using Zugzwang.Domain.Entities;

namespace Zugzwang.Domain.PairingEngine.Team;

/// <summary>
/// Résultat d'une rencontre d'équipes : points de partie de chaque équipe (somme de ses échiquiers),
/// issue (l'équipe qui marque le plus de points gagne) et points de match selon le barème du tournoi.
/// </summary>
public static class TeamMatchResultCalculator
{
    /// <summary>Points de partie des équipes A et B et issue pour A ; un joueur d'aucune des deux équipes ne compte pas.</summary>
    public static (decimal PointsA, decimal PointsB, TeamMatchResult Result) Compute(
        IReadOnlyList<Game> games, HashSet<Guid> membersA, HashSet<Guid> membersB)
    {
        decimal a = 0, b = 0;
        foreach (var game in games)
        {
            if (membersA.Contains(game.WhiteRegistrationId)) a += game.WhiteScore;
            else if (membersB.Contains(game.WhiteRegistrationId)) b += game.WhiteScore;
            if (membersA.Contains(game.BlackRegistrationId)) a += game.BlackScore;
            else if (membersB.Contains(game.BlackRegistrationId)) b += game.BlackScore;
        }
        var result = a > b ? TeamMatchResult.Win : a < b ? TeamMatchResult.Loss : TeamMatchResult.Draw;
        return (a, b, result);
    }

    /// <summary>Points de match des équipes A et B selon le barème victoire / nul / défaite.</summary>
    public static (int A, int B) ToTeamScore(TeamMatchResult result, int winPoints, int drawPoints, int lossPoints) => result switch
    {
        TeamMatchResult.Win => (winPoints, lossPoints),
        TeamMatchResult.Loss => (lossPoints, winPoints),
        _ => (drawPoints, drawPoints),
    };

    /// <summary>Avancement de la rencontre d'après les résultats de ses échiquiers.</summary>
    public static TeamMatchOutcome GetOutcome(IEnumerable<Game> games)
    {
        var list = games.ToList();
        if (list.Any(g => !g.IsFinished())) return TeamMatchOutcome.InProgress;
        return list.Any(g => g.IsForfeited) ? TeamMatchOutcome.AllPlayedByForfeit : TeamMatchOutcome.AllPlayed;
    }
}
