namespace Zugzwang.Infrastructure.Sync;

/// <summary>
/// Shape commune des status de tâches périodiques.
/// </summary>
public interface IPeriodicTaskStatus
{
    PeriodicTaskState State { get; }
    DateTime? LastRunUtc { get; }
    DateTime? NextRunUtc { get; }
}

/// <summary>
/// Success and Failed report the last cycle's outcome; Running means a cycle is in progress.
/// </summary>
public enum PeriodicTaskState
{
    /// <summary>Tâche désactivée.</summary>
    Disabled,
    /// <summary>En attente.</summary>
    Idle,
    /// <summary>Cycle en cours.</summary>
    Running,
    /// <summary>Dernier cycle réussi.</summary>
    Success,
    /// <summary>Dernier cycle en erreur.</summary>
    Failed
}
