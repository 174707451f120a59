using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Services;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Recherches FFE : l'API officielle quand elle est activée, sinon le site de la FFE ;
/// si l'API échoue, le site prend le relais et <see cref="FfeApiFallbackNotifier"/> en est informé.
/// </summary>
public class FfeServiceRouter(FfeApiService api, FfeService site, FfeApiOptions options, FfeApiFallbackNotifier notifier) : IFfeService
{
    public Task<List<FfePlayerDto>> SearchByNameAsync(string lastName, string firstName = "", CancellationToken ct = default) =>
        RouteAsync(s => s.SearchByNameAsync(lastName, firstName, ct), ct);

    public Task<FfePlayerDto?> GetByFfeIdAsync(string ffeId, CancellationToken ct = default) =>
        RouteAsync(s => s.GetByFfeIdAsync(ffeId, ct), ct);

    public Task<List<FfePlayerDto>> GetPlayersByClubAsync(string clubRef, CancellationToken ct = default) =>
        RouteAsync(s => s.GetPlayersByClubAsync(clubRef, ct), ct);

    public Task<List<FfePlayerDto>> GetPlayersByLicencesAsync(IReadOnlyCollection<string> licences, CancellationToken ct = default) =>
        RouteAsync(s => s.GetPlayersByLicencesAsync(licences, ct), ct);

    public Task<List<FfeClubDto>> SearchClubsAsync(string clubName, CancellationToken ct = default) =>
        RouteAsync(s => s.SearchClubsAsync(clubName, ct), ct);

    private Task<T> RouteAsync<T>(Func<IFfeService, Task<T>> call, CancellationToken ct) =>
        RouteAsync<IFfeService, T>(options.Enabled, api, site, notifier, "FFE", "le site de la FFE", call, ct);

    /// <summary>
    /// Appelle l'API si elle est activée, la source classique sinon ou quand l'API échoue
    /// (le notifier reçoit alors le motif). Sert aussi au routeur FIDE.
    /// </summary>
    internal static async Task<T> RouteAsync<TService, T>(
        bool apiEnabled, TService api, TService classic, FfeApiFallbackNotifier notifier,
        string sourceName, string classicName, Func<TService, Task<T>> call, CancellationToken ct)
    {
        if (!apiEnabled)
            return await call(classic);
        try
        {
            return await call(api);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            notifier.Notify($"API {sourceName} indisponible ({ex.Message}) : recherche effectuée sur {classicName}.");
            return await call(classic);
        }
    }
}
