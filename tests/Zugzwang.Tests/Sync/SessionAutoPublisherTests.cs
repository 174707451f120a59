/*
 * Checks that SessionAutoPublisher publishes its session's tournament on schedule once enabled. It
 * starts Disabled with no next run, becomes Idle with a run about a minute ahead when enabled, and
 * reaches Success once the tournament row is in the cloud.
 */
using Zugzwang.Application.Interfaces;
using Zugzwang.Infrastructure.Sync;

namespace Zugzwang.Tests.Sync;

public class SessionAutoPublisherTests
{
    [Fact]
    public async Task Publie_le_tournoi_de_la_session_a_l_intervalle_choisi()
    {
        await using var host = await SyncTestHost.StartAsync();
        var t = await host.AddPlayedTournamentAsync();
        using var publisher = new SessionAutoPublisher(host.Get<ISyncService>(), t.Id, host.Get<ITournamentRepository>());
        Assert.Equal(PeriodicTaskState.Disabled, publisher.State);
        Assert.Null(publisher.NextRunUtc);

        // Intervalle minimal (1 min) : le premier passage publie au plus tard 15 s après l'échéance.
        publisher.IntervalMinutes = 0;
        publisher.Enabled = true;
        Assert.Equal(PeriodicTaskState.Idle, publisher.State);
        Assert.InRange(publisher.NextRunUtc!.Value - DateTime.UtcNow, TimeSpan.FromSeconds(55), TimeSpan.FromMinutes(1));
        // Polls once a second for up to 100 seconds, covering the one-minute delay plus the 15 s
        // margin.
        for (var i = 0; i < 100 && publisher.State != PeriodicTaskState.Success; i++)
            await Task.Delay(1000);

        Assert.Equal(PeriodicTaskState.Success, publisher.State);
        Assert.NotNull(publisher.LastRunUtc);
        Assert.Single(await host.Client.QueryAsync("SELECT \"Id\" FROM \"Tournaments\" WHERE \"Id\" = ?", [t.Id]));
    }
}
