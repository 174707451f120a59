using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;

namespace Zugzwang.Tests.ImportExport;

/// <summary>Dépôts en mémoire pour les tests d'import/export (seuls les membres appelés font quelque chose).</summary>
public sealed class InMemoryRepositories : ITournamentRepository, IPlayerRepository
{
    public List<Tournament> Tournaments { get; } = new();
    public List<Player> Players { get; } = new();

    private Task<Tournament?> Find(Guid id) => Task.FromResult(Tournaments.FirstOrDefault(t => t.Id == id));
    Task<Tournament?> ITournamentRepository.GetByIdAsync(Guid id, CancellationToken ct) => Find(id);
    public Task<Tournament?> GetByIdWithAllDataAsync(Guid id, CancellationToken ct = default) => Find(id);
    Task<List<Tournament>> ITournamentRepository.GetAllAsync(CancellationToken ct) => Task.FromResult(Tournaments.ToList());
    public Task AddAsync(Tournament tournament, CancellationToken ct = default) => UpdateAsync(tournament, ct);
    public Task UpdateAsync(Tournament tournament, CancellationToken ct = default)
    {
        foreach (var r in tournament.Registrations) r.Player ??= Players.Single(p => p.Id == r.PlayerId);
        if (!Tournaments.Contains(tournament)) Tournaments.Add(tournament);
        return Task.CompletedTask;
    }
    Task ITournamentRepository.DeleteAsync(Guid id, CancellationToken ct) => throw new NotSupportedException();
    public Task MarkForCloudRemovalAsync(Guid tournamentId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task CancelCloudRemovalAsync(Guid tournamentId, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<List<Guid>> GetPendingCloudRemovalsAsync(CancellationToken ct = default) => throw new NotSupportedException();
    public Task DeleteRegistrationAsync(Guid registrationId, CancellationToken ct = default) => throw new NotSupportedException();

    Task<Player?> IPlayerRepository.GetByIdAsync(Guid id, CancellationToken ct) => Task.FromResult(Players.FirstOrDefault(p => p.Id == id));
    Task<List<Player>> IPlayerRepository.GetAllAsync(CancellationToken ct) => Task.FromResult(Players.ToList());
    public Task<List<Player>> SearchAsync(string query, CancellationToken ct = default) => throw new NotSupportedException();
    public Task AddAsync(Player player, CancellationToken ct = default) { Players.Add(player); return Task.CompletedTask; }
    public Task AddRangeAsync(IEnumerable<Player> players, CancellationToken ct = default) { Players.AddRange(players); return Task.CompletedTask; }
    public Task UpdateAsync(Player player, CancellationToken ct = default) => Task.CompletedTask;
    Task IPlayerRepository.DeleteAsync(Guid id, CancellationToken ct) => throw new NotSupportedException();
    public Task<Player?> FindDuplicateAsync(string? fideId, string? nationalId, Guid? excludePlayerId = null, CancellationToken ct = default) => throw new NotSupportedException();
    public Task<int> RefreshUnpairedRegistrationsEloAsync(Guid playerId, CancellationToken ct = default) => throw new NotSupportedException();
}
