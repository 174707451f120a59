/*
 * Answers FFE player and club lookups from a JSON HTTP API. Each method builds a relative path
 * with trimmed, URI-escaped values and fetches it through the shared HTTP helper, which sends the
 * API key. Player bodies go to FfeApiMapper; club and health bodies are deserialized here with the
 * snake_case options. A 404 comes back from the helper as null, and other HTTP errors surface as
 * exceptions, except in the health check, which turns them into a result.
 */
using System.Text.Json;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Helpers;
using Zugzwang.Application.Interfaces;
using static Zugzwang.Infrastructure.Services.FfeFideHttp;

namespace Zugzwang.Infrastructure.Services;

/// <summary>État de l'API FFE affiché dans les Paramètres.</summary>
public sealed record FfeApiHealth(bool Reachable, DateTimeOffset? LastRefreshUtc = null, int? StaleDays = null, string? Error = null);

/// <summary>
/// API officielle de la FFE (adresse FfeApi:BaseUrl, clé dans l'en-tête X-Api-Key).
/// Joueurs en JSON snake_case (<see cref="FfeApiPlayerJson"/>) convertis par <see cref="FfeApiMapper"/> :
/// players?last_name=&amp;first_name=, players/{licence}, players?licences=a,b, clubs/{ref}/players,
/// clubs?name= et health (date de la dernière mise à jour des données).
/// </summary>
public class FfeApiService(FfeApiOptions options) : IFfeService
{
    /// <summary>
    /// SnakeCaseLower maps a JSON name such as last_refresh_utc onto LastRefreshUtc;
    /// case-insensitive matching also accepts other casings. These options serve only the club and
    /// health bodies.
    /// </summary>
    private static readonly JsonSerializerOptions SnakeCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    public async Task<List<FfePlayerDto>> SearchByNameAsync(string lastName, string firstName = "", CancellationToken ct = default) =>
        FfeApiMapper.ParsePlayers(await GetAsync($"players?last_name={Esc(lastName)}&first_name={Esc(firstName)}", ct));

    /// <summary>
    /// A 404 yields null here without calling the mapper.
    /// </summary>
    public async Task<FfePlayerDto?> GetByFfeIdAsync(string ffeId, CancellationToken ct = default) =>
        await GetAsync($"players/{Esc(ffeId)}", ct) is { } json ? FfeApiMapper.ParsePlayer(json) : null;

    public async Task<List<FfePlayerDto>> GetPlayersByClubAsync(string clubRef, CancellationToken ct = default) =>
        FfeApiMapper.ParsePlayers(await GetAsync($"clubs/{Esc(clubRef)}/players", ct));

    /// <summary>
    /// The licences are joined first and then escaped as one value, so each comma is sent as %2C.
    /// An empty collection sends an empty licences parameter.
    /// </summary>
    public async Task<List<FfePlayerDto>> GetPlayersByLicencesAsync(IReadOnlyCollection<string> licences, CancellationToken ct = default) =>
        FfeApiMapper.ParsePlayers(await GetAsync("players?licences=" + Esc(string.Join(',', licences)), ct));

    public async Task<List<FfeClubDto>> SearchClubsAsync(string clubName, CancellationToken ct = default) =>
        JsonSerializer.Deserialize<List<FfeClubDto>>(await GetAsync($"clubs?name={Esc(clubName)}", ct), SnakeCase) ?? new();

    public async Task<FfeApiHealth> CheckHealthAsync(CancellationToken ct = default)
    {
        try
        {
            var last = JsonSerializer.Deserialize<HealthJson>(await GetAsync("health", ct), SnakeCase)?.LastRefreshUtc;
            // StaleDays is whole days, truncated: a refresh 2.9 days ago gives 2. With no date in
            // the body, both LastRefreshUtc and StaleDays stay null.
            return new FfeApiHealth(true, last, last is { } d ? (int)(DateTimeOffset.UtcNow - d).TotalDays : null);
        }
        catch (Exception ex)
        {
            // Any exception, HTTP or JSON, is reported as unreachable, with its message kept for
            // display.
            return new FfeApiHealth(false, Error: ex.Message);
        }
    }

    private Task<string?> GetAsync(string path, CancellationToken ct) =>
        FfeFideHttp.GetAsync(options.BaseUrl, path, ct, options.ApiKey);

    private sealed record HealthJson(DateTimeOffset? LastRefreshUtc);
}
