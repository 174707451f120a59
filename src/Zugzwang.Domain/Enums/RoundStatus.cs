namespace Zugzwang.Domain.Enums;

public enum RoundStatus
{
    /// <summary>Ronde créée, pas encore appariée.</summary>
    Pending = 0,
    Paired = 1,
    InProgress = 2,
    Completed = 3,
}
