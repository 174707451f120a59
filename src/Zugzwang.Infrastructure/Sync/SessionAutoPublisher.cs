/*
 * Publishes one tournament on a repeating schedule in the background. The constructor starts a
 * loop driven by a 15-second timer. On each tick the loop checks, in order, that publishing is
 * enabled, that the interval has passed since the last run (or since the anchor time), that sync
 * is configured, that the network is up and that the tournament is publishable, and only then
 * calls SyncTournamentAsync. State, LastRunUtc and NextRunUtc read the fields the loop writes, so
 * callers can show progress. Dispose cancels the loop.
 */
using Zugzwang.Application.Interfaces;

namespace Zugzwang.Infrastructure.Sync;

public sealed class SessionAutoPublisher : IDisposable, IPeriodicTaskStatus
{
    private readonly ISyncService _sync;
    private readonly ITournamentRepository _tournaments;
    private readonly Guid _tournamentId;
    private readonly CancellationTokenSource _cts = new();
    private bool _enabled = false;
    private int _intervalMinutes = 3;
    /// <summary>
    /// Values below 1 are clamped, so setting 0 or -5 gives a 1-minute interval; the next tick and
    /// NextRunUtc use the new value at once.
    /// </summary>
    public int IntervalMinutes { get => _intervalMinutes; set => _intervalMinutes = Math.Max(1, value); }
    private TimeSpan Interval => TimeSpan.FromMinutes(_intervalMinutes);
    private DateTime? _lastRunUtc;
    /// <summary>
    /// Start point for the interval until the first run; after that, _lastRunUtc takes over.
    /// </summary>
    private DateTime _anchorUtc = DateTime.UtcNow;
    private PeriodicTaskState _runState = PeriodicTaskState.Idle;
    public SessionAutoPublisher(ISyncService sync, Guid tournamentId, ITournamentRepository tournaments)
    {
        _sync = sync;
        _tournaments = tournaments;
        _tournamentId = tournamentId;
        // The loop task is not awaited; it catches its own exceptions so nothing escapes
        // unobserved.
        _ = RunAsync(_cts.Token);
    }
    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            if (value)
            {
                // Used only while no run has happened yet: enabling at 10:00 with 3 minutes makes
                // the first publish due at 10:03.
                _anchorUtc = DateTime.UtcNow;
                _runState = PeriodicTaskState.Idle;
            }
        }
    }
    public PeriodicTaskState State => !_enabled ? PeriodicTaskState.Disabled : _runState;
    public DateTime? LastRunUtc => _lastRunUtc;
    /// <summary>
    /// Example: a last run at 10:00 with a 3-minute interval gives 10:03, but the publish fires on
    /// the first 15-second tick after that, so it can be up to 15 seconds late.
    /// </summary>
    public DateTime? NextRunUtc => _enabled ? (_lastRunUtc ?? _anchorUtc) + Interval : null;
    private async Task RunAsync(CancellationToken ct)
    {
        var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await timer.WaitForNextTickAsync(ct);
                    // The early skips leave _lastRunUtc unchanged, so a missing network or
                    // configuration is retried on the next tick.
                    if (!_enabled) continue;
                    if (DateTime.UtcNow - (_lastRunUtc ?? _anchorUtc) < Interval) continue;
                    if (!_sync.IsConfigured) continue;
                    if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) continue;
                    // Stamped before the publishability check, so a tournament that is not
                    // publishable still waits a full interval before it is checked again.
                    _lastRunUtc = DateTime.UtcNow;
                    // Comme ExternalAutoRefreshTimer : un tournoi retiré de la publication n'est pas envoyé.
                    if (await _tournaments.GetByIdAsync(_tournamentId, ct) is not { IsPublishable: true })
                    {
                        _runState = PeriodicTaskState.Disabled;
                        continue;
                    }
                    _runState = PeriodicTaskState.Running;
                    var result = await _sync.SyncTournamentAsync(_tournamentId, ct);
                    _runState = result.Success ? PeriodicTaskState.Success : PeriodicTaskState.Failed;
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    _runState = PeriodicTaskState.Failed;
                    Console.Error.WriteLine($"[SessionAutoPublish] {ex.Message}");
                }
            }
        }
        finally { timer.Dispose(); }
    }
    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }
}
