using System.Net;

namespace Zugzwang.Infrastructure.Services;

/// <summary>Lecture HTTP commune aux services FFE et FIDE (adresse de base tirée des réglages).</summary>
internal static class FfeFideHttp
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Corps de la réponse ; null si la ressource n'existe pas (404) ; exception pour toute autre erreur.</summary>
    public static async Task<string?> GetAsync(string baseUrl, string path, CancellationToken ct, string? apiKey = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/" + path);
        if (!string.IsNullOrWhiteSpace(apiKey))
            request.Headers.Add("X-Api-Key", apiKey);
        using var response = await Http.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }

    public static string Esc(string? value) => Uri.EscapeDataString(value?.Trim() ?? "");
}
