namespace Zugzwang.Domain.Enums;

/// <summary>
/// Résultat d'une partie. Les valeurs 0 à 7 suivent le schéma cloud
/// (ResultSubmissions.ProposedResult) : ne pas les renuméroter.
/// </summary>
public enum GameResult
{
    /// <summary>Pas encore de résultat (partie non jouée ou en cours).</summary>
    NotPlayed = 0,
    WhiteWin = 1,
    BlackWin = 2,
    Draw = 3,
    WhiteWinsByForfeit = 4,
    BlackWinsByForfeit = 5,
    DoubleForfeit = 6,
    ByeResult = 7,
    /// <summary>Partie jouée perdue par les deux joueurs (0-0 sans forfait).</summary>
    DoubleDefeat = 8,
}
