using System;

namespace Zugzwang.Application.Services;

/// <summary>
/// Fallback non bloquant déclenché quand l'API FFE n'est pas joignable.
/// Les services (PlayerService, ClubService) basculent silencieusement sur un
/// import CSV ; ce notifier permet à l'UI de l'afficher en information (et non
/// en erreur) — le comportement fonctionnel reste inchangé.
/// </summary>
public sealed class FfeApiFallbackNotifier
{
    private readonly object _lock = new();
    private string? _last;

    /// <summary>Déclenché à chaque fallback, avec le message lisible.</summary>
    public event Action<string>? FallbackOccurred;

    public void Notify(string message)
    {
        lock (_lock)
        {
            _last = message;
        }

        // The event is raised after the lock is released, so handlers never run while holding it.
        // The message is already stored, so ConsumeLastWarning can read it from a handler.
        FallbackOccurred?.Invoke(message);
    }

    /// <summary>Retourne le dernier message (et le réinitialise à null).</summary>
    public string? ConsumeLastWarning()
    {
        // Reading and clearing happen under one lock, so two callers can never both receive the
        // same message.
        lock (_lock)
        {
            var value = _last;
            _last = null;
            return value;
        }
    }
}
