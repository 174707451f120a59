/*
 * Combines two sources into one SyncSettings object. Turso credentials come from appsettings.json
 * beside the executable, and runtime state comes from sync-state.json in the per-user local app
 * data folder. Load builds the merged object once and caches it. Save replaces the cache and
 * writes only the runtime fields, so it never writes credentials to disk. A missing or malformed
 * file is ignored, and the affected fields keep their defaults.
 */
using System.Text.Json;

namespace Zugzwang.Infrastructure.Sync;

public class SyncSettings
{
    public string? TursoUrl { get; set; }
    public string? TursoAuthToken { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public Dictionary<string, string> PlayerIdMapping { get; set; } = new();
    public bool SkipPublishConfirmation { get; set; }
    public bool AutoRefreshEnabled { get; set; }
    public int AutoRefreshIntervalMinutes { get; set; } = 15;
    public bool? UseFfeApi { get; set; }
    public bool? UseFideBetaEngine { get; set; }
    public bool IsConfigured => !string.IsNullOrWhiteSpace(TursoUrl)
                             && !string.IsNullOrWhiteSpace(TursoAuthToken);
}

/// <summary>
/// Shape of sync-state.json: it has the same runtime fields as SyncSettings but no credentials. The
/// JSON property names come from these property names.
/// </summary>
public class SyncLocalState
{
    public DateTime? LastSyncUtc { get; set; }
    public Dictionary<string, string> PlayerIdMapping { get; set; } = new();
    public bool SkipPublishConfirmation { get; set; }
    public bool AutoRefreshEnabled { get; set; }
    /// <summary>
    /// If the key is absent from the JSON, this 15 survives deserialization and is copied into the
    /// cache.
    /// </summary>
    public int AutoRefreshIntervalMinutes { get; set; } = 15;
    public bool? UseFfeApi { get; set; }
    public bool? UseFideBetaEngine { get; set; }
}

public class SyncSettingsStore
{
    private readonly string _localStatePath;
    private readonly string _appSettingsPath;
    /// <summary>
    /// Once this is set, later Load calls return this same instance, so edits to either file on
    /// disk are not seen by this store.
    /// </summary>
    private SyncSettings? _cached;

    public SyncSettingsStore()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zugzwang");
        // Creating the folder up front keeps Save's WriteAllText from failing on a missing
        // directory.
        Directory.CreateDirectory(folder);
        _localStatePath = Path.Combine(folder, "sync-state.json");
        _appSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
    }

    public SyncSettings Load()
    {
        // The cached instance is returned by reference, so a caller that mutates it changes what
        // later Load calls return, even before Save runs.
        if (_cached is not null) return _cached;

        // Credentials and base URL come from appsettings.json (single source of truth)
        string? url = null, token = null;
        if (File.Exists(_appSettingsPath))
        {
            try
            {
                // Expects a root object with a "Turso" object holding "Url" and "AuthToken". A
                // non-string value makes GetString throw into the catch, which can leave the token
                // null.
                using var doc = JsonDocument.Parse(File.ReadAllText(_appSettingsPath));
                if (doc.RootElement.TryGetProperty("Turso", out var turso))
                {
                    url = turso.TryGetProperty("Url", out var u) ? u.GetString() : null;
                    token = turso.TryGetProperty("AuthToken", out var t) ? t.GetString() : null;
                }
            }
            catch { /* ignore */ }
        }

        // Created before the state file is read, so a corrupt state file still yields the
        // credentials.
        _cached = new SyncSettings { TursoUrl = url, TursoAuthToken = token };

        // Local runtime state (LastSync, mapping) in AppData
        if (File.Exists(_localStatePath))
        {
            try
            {
                var json = File.ReadAllText(_localStatePath);
                var state = JsonSerializer.Deserialize<SyncLocalState>(json);
                if (state is not null)
                {
                    _cached.LastSyncUtc = state.LastSyncUtc;
                    // A JSON null for the mapping falls back to an empty dictionary, so callers
                    // can index it without a null check.
                    _cached.PlayerIdMapping = state.PlayerIdMapping ?? new();
                    _cached.SkipPublishConfirmation = state.SkipPublishConfirmation;
                    _cached.AutoRefreshEnabled = state.AutoRefreshEnabled;
                    _cached.AutoRefreshIntervalMinutes = state.AutoRefreshIntervalMinutes;
                    _cached.UseFfeApi = state.UseFfeApi;
                    _cached.UseFideBetaEngine = state.UseFideBetaEngine;
                }
            }
            catch { /* ignore */ }
        }

        return _cached;
    }

    public void Save(SyncSettings settings)
    {
        // The cache is updated before the write, so if WriteAllText throws, Load still returns the
        // new settings for the rest of the session.
        _cached = settings;
        // Only save local state to AppData — credentials stay in appsettings.json
        var state = new SyncLocalState
        {
            LastSyncUtc = settings.LastSyncUtc,
            PlayerIdMapping = settings.PlayerIdMapping,
            SkipPublishConfirmation = settings.SkipPublishConfirmation,
            AutoRefreshEnabled = settings.AutoRefreshEnabled,
            AutoRefreshIntervalMinutes = settings.AutoRefreshIntervalMinutes,
            UseFfeApi = settings.UseFfeApi,
            UseFideBetaEngine = settings.UseFideBetaEngine,
        };
        var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        // Replaces the whole file; any keys that SyncLocalState does not know are dropped.
        File.WriteAllText(_localStatePath, json);
    }
}
