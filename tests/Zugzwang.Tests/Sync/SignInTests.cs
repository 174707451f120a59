using Microsoft.AspNetCore.Identity;
using Zugzwang.Application.Interfaces;
using Zugzwang.Infrastructure.Auth;
using Zugzwang.Turso.Identity;

// DesktopAuthService & co. sont marqués « windows » : hors Windows, le stand-in ProtectedData les fait tourner.
#pragma warning disable CA1416

namespace Zugzwang.Tests.Sync;

public class SignInTests
{
    [Fact]
    public async Task Admin_seede_se_connecte_gere_les_comptes_et_la_session_est_gardee()
    {
        // Each host gets its own in-process cloud stub and temporary local SQLite file, so
        // accounts made here stay out of other tests.
        await using var host = await SyncTestHost.StartAsync();
        // Seeds the admin account with the password "Admin123!". The logins below rely on the user
        // name "admin" and the role "Admin" it gives.
        await IdentitySeeder.SeedAsync(
            host.Get<UserManager<ZugzwangUser>>(),
            host.Get<RoleManager<ZugzwangRole>>(),
            "Admin123!");
        var auth = host.Get<IAuthService>();
        var state = host.Get<DesktopAuthStateProvider>();
        // A saved session may survive from an earlier host, because a fresh LocalSessionStore
        // reads it back. Logging out first makes the IsAuthenticated checks meaningful.
        await auth.LogoutAsync();

        // Mauvais mot de passe, compte inconnu : refusés, personne de connecté.
        Assert.False((await auth.LoginAsync("admin", "Admin124!")).Succeeded);
        // Right password, unknown name: only the user name differs from the successful login.
        Assert.False((await auth.LoginAsync("inconnu", "Admin123!")).Succeeded);
        Assert.False(state.IsAuthenticated);

        var login = await auth.LoginAsync("admin", "Admin123!");
        Assert.True(login.Succeeded, login.ErrorMessage);
        Assert.True(state.IsAuthenticated);
        Assert.Equal("Admin", (await auth.GetCurrentUserAsync())?.Role);

        // Session sauvée par LocalSessionStore : un nouveau démarrage la retrouve sans connexion.
        Assert.True(new DesktopAuthStateProvider(new LocalSessionStore()).IsAuthenticated);

        // Gestion des comptes (UserManagementPanel) : mot de passe trop faible refusé, création, rôle, suppression.
        Assert.False((await auth.CreateUserAsync("arbitre1", "faible", "Jean Arbitre", "Arbitre")).Succeeded);
        // The host registers Identity with default options, which "faible" does not satisfy and
        // "Arbitre1!" does.
        Assert.True((await auth.CreateUserAsync("arbitre1", "Arbitre1!", "Jean Arbitre", "Arbitre")).Succeeded);
        var created = Assert.Single(await auth.GetAllUsersAsync(), u => u.UserName == "arbitre1");
        Assert.Equal("Arbitre", created.Role);

        Assert.True((await auth.ChangeRoleAsync(created.Id, "Visiteur")).Succeeded);
        Assert.Equal("Visiteur", (await auth.GetAllUsersAsync()).Single(u => u.Id == created.Id).Role);
        // Logging in as arbitre1 replaces the admin session. Reading the role through the new
        // session checks the stored role, not just the listing.
        Assert.True((await auth.LoginAsync("arbitre1", "Arbitre1!")).Succeeded);
        Assert.Equal("Visiteur", (await auth.GetCurrentUserAsync())?.Role);

        Assert.True((await auth.DeleteUserAsync(created.Id)).Succeeded);
        Assert.DoesNotContain(await auth.GetAllUsersAsync(), u => u.Id == created.Id);
        // A deleted account can no longer log in.
        Assert.False((await auth.LoginAsync("arbitre1", "Arbitre1!")).Succeeded);

        // Déconnexion : la session locale est effacée.
        await auth.LogoutAsync();
        // A new store instance reads persisted state, so null means the saved session was really
        // erased.
        Assert.Null(new LocalSessionStore().Load());
    }
}
