using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Services;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Recherches FIDE : l'API quand la source « API » est activée (FfeApiOptions.Enabled), sinon
/// le site FIDE (ou son cache Turso) ; si l'API échoue, repli sur le site et information du notifier.
/// </summary>
public class FideServiceRouter(FideApiService api, IFideService fideDb, FfeApiOptions options, FfeApiFallbackNotifier notifier) : IFideService
{
    public Task<List<FidePlayerDto>> SearchByNameAsync(string query, CancellationToken ct = default) =>
        RouteAsync(s => s.SearchByNameAsync(query, ct), ct);

    public Task<FidePlayerDto?> GetByFideIdAsync(string fideId, CancellationToken ct = default) =>
        RouteAsync(s => s.GetByFideIdAsync(fideId, ct), ct);

    private Task<T> RouteAsync<T>(Func<IFideService, Task<T>> call, CancellationToken ct) =>
        FfeServiceRouter.RouteAsync<IFideService, T>(options.Enabled, api, fideDb, notifier, "FIDE", "le site FIDE", call, ct);
}
