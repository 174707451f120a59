namespace Zugzwang.Domain.PairingEngine.Team;

/// <summary>Avancement d'une rencontre d'équipes, d'après les résultats de ses échiquiers.</summary>
public enum TeamMatchOutcome
{
    /// <summary>Au moins un échiquier n'a pas encore de résultat.</summary>
    InProgress,
    /// <summary>Tous les échiquiers ont un résultat, sans forfait.</summary>
    AllPlayed,
    /// <summary>Tous les échiquiers ont un résultat, dont au moins un forfait.</summary>
    AllPlayedByForfeit,
}

/// <summary>Issue d'une rencontre d'équipes pour l'équipe A face à l'équipe B.</summary>
public enum TeamMatchResult
{
    Win,
    Draw,
    Loss,
}
