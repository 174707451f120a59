using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Persistence;

namespace Zugzwang.Infrastructure.Sync;

/// <summary>
/// Timer périodique piloté par l'utilisateur : toutes les N minutes, rafraîchit les résultats FFE
/// puis republie les tournois externes actifs. Indépendant du MaintenanceTimer (rythme distinct,
/// configurable). La périodicité se décide en comparant l'intervalle voulu au temps écoulé depuis
/// le dernier run — l'intervalle est relu en base à chaque itération, donc un changement prend
/// effet sans redémarrer l'application.
/// </summary>
public class ExternalAutoRefreshTimer : IDisposable, IPeriodicTaskStatus
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SyncSettingsStore _settingsStore;
    private readonly CancellationTokenSource _cts = new();
    private Task? _backgroundTask;
    private DateTime _startUtc = DateTime.UtcNow;
    private DateTime? _lastRunUtc;
    private PeriodicTaskState _runState = PeriodicTaskState.Idle;

    public ExternalAutoRefreshTimer(IServiceScopeFactory scopeFactory, SyncSettingsStore settingsStore)
    {
        _scopeFactory = scopeFactory;
        _settingsStore = settingsStore;
    }

    public void Start()
    {
        _startUtc = DateTime.UtcNow;
        _backgroundTask = RunAsync(_cts.Token);
    }

    /// <summary>Disabled tant que le rafraîchissement automatique est désactivé.</summary>
    public PeriodicTaskState State =>
        _settingsStore.Load().AutoRefreshEnabled ? _runState : PeriodicTaskState.Disabled;

    public DateTime? LastRunUtc => _lastRunUtc;

    /// <summary>
    /// Dernier passage + intervalle. Avant tout passage, calculé depuis le démarrage de
    /// l'application : « dans N min » plutôt qu'une date absurde de l'an 69.
    /// </summary>
    public DateTime? NextRunUtc
    {
        get
        {
            var s = _settingsStore.Load();
            return s.AutoRefreshEnabled ? (_lastRunUtc ?? _startUtc) + IntervalOf(s) : null;
        }
    }

    /// <summary>
    /// Intervals below 5 minutes, including zero or negative settings, are raised to 5; a setting
    /// of 2 gives 5 min, 30 gives 30 min.
    /// </summary>
    private static TimeSpan IntervalOf(SyncSettings s) =>
        TimeSpan.FromMinutes(Math.Max(5, s.AutoRefreshIntervalMinutes));

    // Granularité de vérification d'1 minute (comme MaintenanceTimer) : changer l'intervalle
    // dans les Paramètres prend effet à la minute suivante sans redémarrage.
    private async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await timer.WaitForNextTickAsync(ct);
                var s = _settingsStore.Load();
                if (!s.AutoRefreshEnabled) continue;
                // Before any run, time is measured from Start, so the first cycle comes at least
                // one interval after startup, never at the first tick.
                if (DateTime.UtcNow - (_lastRunUtc ?? _startUtc) < IntervalOf(s)) continue;
                // An unconfigured or offline skip leaves _lastRunUtc unchanged, so the cycle runs
                // at the first tick after the condition clears.
                if (!s.IsConfigured) continue;
                // Pas de réseau : les appels FFE échoueraient et marqueraient l'état en
                // échec à chaque cycle. On saute sans toucher _lastRunUtc (retente vite).
                if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) continue;
                // Stamped before the refresh, so a failed or slow cycle still waits a full
                // interval before the next attempt.
                _lastRunUtc = DateTime.UtcNow;
                _runState = PeriodicTaskState.Running;
                try { await RefreshAllAsync(ct); _runState = PeriodicTaskState.Success; }
                catch (Exception cycleEx)
                {
                    _runState = PeriodicTaskState.Failed;
                    Console.Error.WriteLine($"[AutoRefresh] Echec du cycle : {cycleEx.Message}");
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _runState = PeriodicTaskState.Failed;
                Console.Error.WriteLine($"[AutoRefresh] Erreur inattendue : {ex.Message}");
            }
        }
    }

    private async Task RefreshAllAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var ctxFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<ZugzwangDbContext>>();
        var import = scope.ServiceProvider.GetRequiredService<IExternalTournamentImportService>();
        var sync = scope.ServiceProvider.GetRequiredService<ISyncService>();

        List<Guid> tournamentIds;
        // The context only collects the IDs and is released before the per-tournament work starts.
        await using (var ctx = await ctxFactory.CreateDbContextAsync(ct))
        {
            tournamentIds = await ctx.Tournaments
                .Where(t => t.IsExternal && t.IsPublishable && t.Status != TournamentStatus.ARCHIVED)
                .Select(t => t.Id)
                .ToListAsync(ct);
        }

        foreach (var id in tournamentIds)
        {
            // Cancellation is checked between tournaments; on stop, the remaining tournaments are
            // neither refreshed nor republished.
            if (ct.IsCancellationRequested) break;
            try
            {
                // Résultats FFE d'abord, puis republication : le cloud doit refléter des
                // résultats à jour dans le même passage.
                await import.RefreshAsync(id, ct);
                await sync.SyncTournamentAsync(id, ct);
            }
            catch (NotSupportedException) { /* type de source sans rafraîchissement — normal */ }
            catch (Exception ex)
            {
                // Un tournoi en panne ne doit pas bloquer les autres ni tuer le timer.
                Console.Error.WriteLine($"[AutoRefresh] Tournoi {id} : {ex.Message}");
            }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
