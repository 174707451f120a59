namespace Zugzwang.Application.Interfaces;

public interface IUpdateService
{
    /// <summary>
    /// Checks GitHub releases for a newer version.
    /// </summary>
    Task<UpdateCheckResult> CheckForUpdatesAsync();
}

/// <summary>
/// DownloadUrl is nullable, so callers must handle a result with no link.
/// </summary>
public sealed record UpdateCheckResult(
    string CurrentVersion,
    string LatestVersion,
    bool IsNewerAvailable,
    string? DownloadUrl);
