using Zugzwang.Domain.Entities;

namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Defines the contract for any external tournament tracking source
/// (e.g. Swiss Manager, Chess-Results, LiveChess).
/// Each implementing service is responsible for knowing its own
/// external URL structure and HTML format.
/// </summary>
public interface IExternalTournamentService
{
    /// <summary>
    /// Display name shown in the UI (e.g. "Swiss Manager").
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Syncs live tournament data from the source into the local database.
    /// Creates new local tournaments automatically if not yet tracked.
    /// </summary>
    /// <param name="onProgress">Callback for progress messages shown in the UI.</param>
    /// <returns>A result summarizing what was synced.</returns>
    Task<SyncResult> SyncAsync(Action<string>? onProgress = null);

    /// <summary>
    /// Derives standings from all completed rounds and stores them in TournamentStanding.
    /// </summary>
    Task SyncStandingsAsync(Tournament tournament);
}

/// <summary>
/// Summary of a sync operation returned to the UI for display.
/// </summary>
public record SyncResult(bool Success, int TournamentsSynced, string? ErrorMessage);
