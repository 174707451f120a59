/*
 * Fetches the server's latest version over HTTP and compares it with the running application's
 * version. CheckAsync reads the JSON reply and gets the current version from
 * GetCurrentVersionString. It then decides whether an update exists with CompareVersions, which
 * drops build or prerelease suffixes first. Any exception or empty reply yields null.
 */
using System.Net.Http.Json;
using System.Reflection;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Interroge l'API de version du site pour comparer la version
/// embarquée avec la dernière disponible côté serveur.
///
/// La réponse attendue est de forme :
/// <code>
/// { "latestVersion": "2.3.1", "downloadUrl": "https://...", "publishedAt": "2026-04-24" }
/// </code>
/// </summary>
public class UpdateChecker : IUpdateChecker
{
    private readonly HttpClient _http;

    public UpdateChecker(HttpClient http)
    {
        _http = http;
    }

    public async Task<UpdateCheckResult?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // The relative path is resolved against the injected client's BaseAddress; without one
            // the call throws and the catch returns null.
            var resp = await _http.GetFromJsonAsync<VersionResponse>("api/version", ct);
            if (resp is null || string.IsNullOrWhiteSpace(resp.LatestVersion))
                return null;

            var current = GetCurrentVersionString();
            // A negative result means the running copy is older: "2.3.0" against "2.3.1" gives a
            // value below zero, so IsNewerAvailable is true.
            var hasUpdate = CompareVersions(current, resp.LatestVersion) < 0;

            return new UpdateCheckResult(
                CurrentVersion: current,
                LatestVersion: CleanVersion(resp.LatestVersion),
                IsNewerAvailable: hasUpdate,
                DownloadUrl: string.IsNullOrWhiteSpace(resp.DownloadUrl)
                    ? "https://www.tournament-site.example/telecharger"
                    : resp.DownloadUrl
            );
        }
        catch
        {
            // Offline / serveur injoignable : l'app continue de fonctionner
            return null;
        }
    }

    public static string GetCurrentVersionString()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly();
        if (assembly is null) return "0.0.0";

        // Fallback order: the informational version with suffixes removed, then the file version
        // as is, then the assembly name's version, else "0.0.0".
        var info = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
                          ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
            return CleanVersion(info);

        var file = assembly.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()
                          ?.Version;
        if (!string.IsNullOrWhiteSpace(file))
            return file;

        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    public static int CompareVersions(string a, string b)
    {
        if (Version.TryParse(CleanVersion(a), out var va) &&
            Version.TryParse(CleanVersion(b), out var vb))
        {
            return va.CompareTo(vb);
        }
        // Reached when either string is not a valid Version, such as a single "2"; the raw strings
        // are then compared character by character.
        return string.CompareOrdinal(a, b);
    }

    private static string CleanVersion(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return "0.0.0";
        var s = v.Trim();
        // supprime les suffixes du type "2.3.1+abc123" ou "2.3.1-beta"
        var plusIdx = s.IndexOfAny(new[] { '+', '-' });
        // The index must be above zero, so a leading sign is kept; "2.3.1-beta" becomes "2.3.1".
        if (plusIdx > 0) s = s[..plusIdx];
        return s;
    }

    private sealed record VersionResponse(string LatestVersion, string DownloadUrl, DateTime? PublishedAt);
}
