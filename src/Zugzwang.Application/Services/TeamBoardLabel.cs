namespace Zugzwang.Application.Services;

/// <summary>
/// Numérotation des tables d'un tournoi par équipes (cahier des charges §5.4).
///
/// <para>
/// Les tables sont numérotées dans l'ordre des rencontres : avec des équipes
/// de <c>TeamSize</c> joueurs, la table numéro <c>N</c> est le board <c>((N - 1) % TeamSize) + 1</c>
/// de la rencontre <c>((N - 1) / TeamSize) + 1</c>. Exemple à 4 joueurs par équipe :
/// </para>
/// <list type="bullet">
///   <item>Rencontre 1 → Table 1.1, 1.2, 1.3, 1.4</item>
///   <item>Rencontre 2 → Table 2.1, 2.2, 2.3, 2.4</item>
/// </list>
/// Les formats simples (sans équipe) doivent afficher le simple numéro de table.
/// </summary>
public static class TeamBoardLabel
{
    /// <summary>Numéro de rencontre (l'équipe face-à-face) d'un numéro de table brut, base 1.</summary>
    public static int MatchNumber(int board, int teamSize)
    {
        // A team size of zero or less would divide by zero, so the raw board number is returned
        // instead.
        if (teamSize <= 0)
        {
            return board;
        }

        // Example with teamSize 4: board 6 gives match (5 / 4) + 1 = 2 and board (5 % 4) + 1 = 2,
        // so the label is "2.2". Board 4 gives "1.4".
        return ((board - 1) / teamSize) + 1;
    }

    /// <summary>Position du board dans sa rencontre, base 1.</summary>
    public static int BoardWithinMatch(int board, int teamSize)
    {
        if (teamSize <= 0)
        {
            return board;
        }

        return ((board - 1) % teamSize) + 1;
    }

    /// <summary>« rencontre.table » pour un tournoi à équipes, le simple numéro sinon.</summary>
    public static string Format(int board, int? teamSize)
    {
        if (teamSize is null || teamSize.Value <= 0)
        {
            return board.ToString();
        }

        return $"{MatchNumber(board, teamSize.Value)}.{BoardWithinMatch(board, teamSize.Value)}";
    }

    /// <summary>Variante pratique pour les écrans et impressions d'un tournoi donné.</summary>
    public static string Format(int board, Zugzwang.Domain.Entities.Tournament tournament)
        => tournament.IsTeamTournament ? Format(board, tournament.TeamSize) : board.ToString();
}
