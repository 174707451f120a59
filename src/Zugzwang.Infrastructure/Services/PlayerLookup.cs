using Zugzwang.Application.Services;
using Zugzwang.Domain.Entities;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Recherche des joueurs de la base lors d'un import : par identifiant FIDE, sinon par nom normalisé
/// (accents, casse, tirets et espaces ignorés).
/// </summary>
public sealed class PlayerLookup
{
    private readonly Dictionary<string, Player> _byFideId = new();
    private readonly Dictionary<string, Player> _byName = new();

    public PlayerLookup(IEnumerable<Player> players)
    {
        foreach (var p in players) Add(p);
    }

    public static string Key(string lastName, string firstName) =>
        PendingRegistrationNameMatcher.Normalize($"{lastName} {firstName}").Replace(" ", "");

    public Player? Find(string? fideId, string lastName, string firstName) =>
        !string.IsNullOrWhiteSpace(fideId) && _byFideId.TryGetValue(fideId.Trim(), out var p) ? p
        : _byName.GetValueOrDefault(Key(lastName, firstName));

    /// <summary>Ajoute un joueur (aussi ceux créés pendant l'import, qu'une seconde ligne retrouve ainsi).</summary>
    public void Add(Player p)
    {
        if (!string.IsNullOrWhiteSpace(p.FideId)) _byFideId.TryAdd(p.FideId.Trim(), p);
        _byName.TryAdd(Key(p.LastName, p.FirstName), p);
    }
}
