using Microsoft.AspNetCore.Builder;
using Zugzwang.Stubs;
using Zugzwang.Turso;

namespace Zugzwang.Tests.Sync;

/// <summary>Stand-in Turso démarré dans le processus sur un fichier SQLite temporaire, schéma cloud créé.</summary>
public sealed class TursoStandInHost : IAsyncDisposable
{
    public const string Token = "jeton-sync";
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"zugzwang-sync-{Guid.NewGuid():N}.db");
    private WebApplication _app = null!;

    public string Url => _app.Urls.First();
    public TursoHttpClient Client { get; private set; } = null!;

    public static async Task<TursoStandInHost> StartAsync()
    {
        var host = new TursoStandInHost();
        host._app = StubHost.Build(["--urls", "http://127.0.0.1:0", $"--Turso:AuthToken={Token}", $"--Turso:DatabasePath={host._db}"]);
        await host._app.StartAsync();
        host.Client = new TursoHttpClient(host.Url, Token);
        await TursoSchemaInitializer.InitializeAsync(host.Client);
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        await _app.DisposeAsync();
        File.Delete(_db);
    }
}
