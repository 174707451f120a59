/*
 * Starts an in-process HTTP stub of the Turso service on a temporary SQLite file and talks to it
 * through the real client. One test runs the schema setup, the settings service, batch behaviour
 * and the Identity stores against the stub. The other checks how the client reacts to a rejected
 * token. Each test starts its own host, and the database file is deleted when the test class is
 * disposed.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Zugzwang.Stubs;
using Zugzwang.Turso;
using Zugzwang.Turso.Identity;

namespace Zugzwang.Tests.Turso;

public class TursoOnlineTests : IDisposable
{
    private const string Token = "jeton-test";
    /// <summary>
    /// One file per test class instance, used by the host started in that test.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"zugzwang-turso-{Guid.NewGuid():N}.db");

    public void Dispose() => File.Delete(_db);

    private async Task<WebApplication> StartTursoAsync()
    {
        // Port 0 lets the system pick a free port. The token and database path are passed as
        // configuration, and the client must send the same token.
        var app = StubHost.Build(["--urls", "http://127.0.0.1:0", $"--Turso:AuthToken={Token}", $"--Turso:DatabasePath={_db}"]);
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task Schema_comptes_et_reglages_en_ligne()
    {
        await using var app = await StartTursoAsync();
        // After StartAsync, the host's URL list holds the address actually bound.
        var client = new TursoHttpClient(app.Urls.First(), Token);

        // Comme MainWindow : schéma (deux fois : la 2e ne trouve plus de colonne à ajouter), puis réglages.
        await TursoSchemaInitializer.InitializeAsync(client);
        await TursoSchemaInitializer.InitializeAsync(client);
        var settings = new TursoAppSettingsService(client);
        await settings.SetAsync(TursoAppSettingsService.FfeApiKeyKey, "cle-ffe");
        await settings.SetBoolAsync(TursoAppSettingsService.FfeApiEnabledKey, true);
        Assert.Equal("cle-ffe", await settings.GetAsync(TursoAppSettingsService.FfeApiKeyKey));
        Assert.True(await settings.GetBoolAsync(TursoAppSettingsService.FfeApiEnabledKey));

        // Une instruction en échec annule tout le lot : la première insertion n'est pas validée.
        const string insert = """INSERT INTO "AppSettings" ("Key","Value","UpdatedAt") VALUES ('lot','1','2026')""";
        await Assert.ThrowsAsync<TursoException>(() => client.ExecuteBatchAsync([(insert, null), (insert, null)]));
        Assert.Null(await settings.GetAsync("lot"));

        // Identity comme MainWindow la câble : magasins Turso, AddIdentityCore + rôles, puis le seed.
        var services = new ServiceCollection();
        services.AddLogging();
        // Both stores wrap the same client, so users and roles are written to the stub's database.
        services.AddSingleton<IUserStore<ZugzwangUser>>(new TursoUserStore(client));
        services.AddSingleton<IRoleStore<ZugzwangRole>>(new TursoRoleStore(client));
        services.AddIdentityCore<ZugzwangUser>().AddRoles<ZugzwangRole>();
        using var provider = services.BuildServiceProvider();
        var users = provider.GetRequiredService<UserManager<ZugzwangUser>>();
        // Seeding creates the admin account with this password and e-mail and places it in the
        // Admin role, as the assertions below check.
        await IdentitySeeder.SeedAsync(users, provider.GetRequiredService<RoleManager<ZugzwangRole>>(), "Admin!2026",
            adminEmail: "arbitre@example.org");

        var admin = await users.FindByNameAsync("admin");
        Assert.NotNull(admin);
        Assert.Equal(admin!.Id, (await users.FindByEmailAsync("arbitre@example.org"))?.Id);
        Assert.True(await users.CheckPasswordAsync(admin, "Admin!2026"));
        Assert.False(await users.CheckPasswordAsync(admin, "mauvais"));
        Assert.Equal(["Admin"], await users.GetRolesAsync(admin));
        Assert.Equal([admin.Id], (await users.GetUsersInRoleAsync("Admin")).Select(u => u.Id));

        // Deux chargements du même compte : la mise à jour sur le jeton de concurrence périmé échoue.
        var copy = await users.FindByNameAsync("admin");
        Assert.True((await users.UpdateAsync(admin)).Succeeded);
        Assert.False((await users.UpdateAsync(copy!)).Succeeded);
    }

    [Fact]
    public async Task Jeton_refuse()
    {
        await using var app = await StartTursoAsync();
        // The client sends a token different from the one the host was configured with.
        var client = new TursoHttpClient(app.Urls.First(), "mauvais-jeton");

        var ex = await Assert.ThrowsAsync<TursoException>(() => client.ExecuteAsync("SELECT 1"));
        // The rejection surfaces as an exception whose message begins with the HTTP status.
        Assert.StartsWith("HTTP 401", ex.Message);
        // TestConnectionAsync reports the same rejection as false instead of throwing.
        Assert.False(await client.TestConnectionAsync());
    }
}
