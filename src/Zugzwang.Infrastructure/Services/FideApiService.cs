/*
 * Reads FIDE players from a JSON API with the default serializer options and converts each record
 * with Map. Map turns ratings of zero or less and blank titles into null, writes the numeric id in
 * invariant culture, and leaves birth year and gender null because this source has neither.
 */
using System.Globalization;
using System.Text.Json;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using static Zugzwang.Infrastructure.Services.FfeFideHttp;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// API FIDE (adresse Fide:ApiUrl) : players/{id} et players?q= renvoient la forme
/// <see cref="FideApiPlayerJson"/>, sans année de naissance ni sexe.
/// </summary>
public class FideApiService(FideOptions options) : IFideService
{
    public async Task<List<FidePlayerDto>> SearchByNameAsync(string query, CancellationToken ct = default) =>
        (JsonSerializer.Deserialize<List<FideApiPlayerJson>>((await GetAsync(options.ApiUrl, $"players?q={Esc(query)}", ct))!) ?? new())
            .Select(Map).ToList();

    /// <summary>
    /// A 404 returns null without deserializing anything.
    /// </summary>
    public async Task<FidePlayerDto?> GetByFideIdAsync(string fideId, CancellationToken ct = default) =>
        await GetAsync(options.ApiUrl, $"players/{Esc(fideId)}", ct) is { } json
            ? Map(JsonSerializer.Deserialize<FideApiPlayerJson>(json)!)
            : null;

    /// <summary>
    /// For example, Standard 0, Rapid null and Blitz 1900 map to null, null and 1900. A missing id
    /// or name becomes an empty string.
    /// </summary>
    private static FidePlayerDto Map(FideApiPlayerJson p) => new(
        p.FideId?.ToString(CultureInfo.InvariantCulture) ?? "", p.Name ?? "", p.Federation,
        string.IsNullOrWhiteSpace(p.Title) ? null : p.Title,
        p.Standard is > 0 ? p.Standard : null, p.Rapid is > 0 ? p.Rapid : null, p.Blitz is > 0 ? p.Blitz : null,
        BirthYear: null, Gender: null);
}
