/*
 * Implements the desktop app's authentication service on top of ASP.NET Core Identity's
 * UserManager. Login checks credentials with UserManager, then hands a 30-day SessionData to
 * DesktopAuthStateProvider, which saves it through LocalSessionStore and publishes the new
 * principal. Logout goes through the same provider. The current-user and password-change calls
 * read the session straight from LocalSessionStore, so they only see a saved session that has not
 * expired. The remaining methods manage accounts and roles directly through UserManager and turn
 * IdentityResult errors into AuthResult messages.
 */
using Microsoft.AspNetCore.Identity;
using Zugzwang.Application.Interfaces;
using Zugzwang.Turso.Identity;

namespace Zugzwang.Infrastructure.Auth;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class DesktopAuthService : IAuthService
{
    private readonly UserManager<ZugzwangUser> _userManager;
    private readonly DesktopAuthStateProvider _authStateProvider;
    private readonly LocalSessionStore _sessionStore;
    /// <summary>
    /// Lifetime written into each new session's ExpiresUtc: a login at 08:00 UTC on day 1 expires
    /// at 08:00 UTC on day 31, after which LocalSessionStore.Load discards it.
    /// </summary>
    private static readonly TimeSpan SessionDuration = TimeSpan.FromDays(30);

    public DesktopAuthService(
        UserManager<ZugzwangUser> userManager,
        DesktopAuthStateProvider authStateProvider,
        LocalSessionStore sessionStore)
    {
        _userManager = userManager;
        _authStateProvider = authStateProvider;
        _sessionStore = sessionStore;
    }

    /// <summary>Authentification locale via ASP.NET Core Identity</summary>
    public async Task<AuthResult> LoginAsync(string userName, string password, CancellationToken ct = default)
    {
        // Rechercher par username ou email
        var user = await _userManager.FindByNameAsync(userName);
        // The same input is tried first as a user name and then as an email, so either one can be
        // entered in the login field.
        if (user is null)
            user = await _userManager.FindByEmailAsync(userName);

        // Gives the same message as a wrong password below, so the caller cannot tell which check
        // failed.
        if (user is null)
            return new AuthResult(false, "Email ou mot de passe incorrect.");

        var passwordValid = await _userManager.CheckPasswordAsync(user, password);
        if (!passwordValid)
            return new AuthResult(false, "Email ou mot de passe incorrect.");

        // Récupérer le rôle
        var roles = await _userManager.GetRolesAsync(user);
        // Only one role goes into the session: the first one GetRolesAsync returns, or "Visiteur"
        // when the user has none.
        var role = roles.FirstOrDefault() ?? "Visiteur";

        // Créer la session persistée
        var session = new SessionData
        {
            UserId = user.Id,
            UserName = user.UserName!,
            DisplayName = user.DisplayName,
            Role = role,
            ExpiresUtc = DateTime.UtcNow.Add(SessionDuration)
        };

        // Saving the session and notifying listeners both happen inside the provider. Any earlier
        // return leaves the previous authentication state untouched.
        _authStateProvider.MarkUserAsAuthenticated(session);

        return new AuthResult(true);
    }

    public Task LogoutAsync(CancellationToken ct = default)
    {
        // The work is synchronous: the saved session is deleted and the principal becomes
        // anonymous, wrapped in a completed task to fit the async interface.
        _authStateProvider.MarkUserAsLoggedOut();
        return Task.CompletedTask;
    }

    public Task<AuthUserInfo?> GetCurrentUserAsync(CancellationToken ct = default)
    {
        // Reads the saved session from disk rather than the provider's in-memory principal. For an
        // expired or unreadable file, Load deletes it and returns null.
        var session = _sessionStore.Load();
        if (session is null)
            return Task.FromResult<AuthUserInfo?>(null);

        return Task.FromResult<AuthUserInfo?>(new AuthUserInfo(
            session.UserId,
            session.UserName,
            session.DisplayName,
            session.Role,
            null));
    }

    public async Task<AuthResult> ChangePasswordAsync(
        string currentPassword, string newPassword, CancellationToken ct = default)
    {
        var session = _sessionStore.Load();
        if (session is null)
            return new AuthResult(false, "Aucun utilisateur connecte.");

        // The user is looked up by the Id stored in the session, so an account deleted after login
        // gives "Utilisateur introuvable." even while the session is still valid.
        var user = await _userManager.FindByIdAsync(session.UserId);
        if (user is null)
            return new AuthResult(false, "Utilisateur introuvable.");

        // Identity checks currentPassword itself. On failure, every error description is joined
        // with "; ", so two errors A and B give "A; B".
        var result = await _userManager.ChangePasswordAsync(user, currentPassword, newPassword);
        return result.Succeeded
            ? new AuthResult(true)
            : new AuthResult(false, string.Join("; ", result.Errors.Select(e => e.Description)));
    }

    public async Task<AuthResult> CreateUserAsync(
        string userName, string password, string displayName, string role,
        CancellationToken ct = default)
    {
        // Email confirmation is set in advance, and the normalized name is filled in here as the
        // upper-invariant form of userName.
        var user = new ZugzwangUser
        {
            UserName = userName,
            NormalizedUserName = userName.ToUpperInvariant(),
            DisplayName = displayName,
            EmailConfirmed = true,
            CreatedAt = DateTime.UtcNow
        };

        var result = await _userManager.CreateAsync(user, password);
        if (!result.Succeeded)
            return new AuthResult(false, string.Join("; ", result.Errors.Select(e => e.Description)));

        // Role assignment is reached only after the account was created successfully.
        await _userManager.AddToRoleAsync(user, role);
        return new AuthResult(true);
    }

    public async Task<List<AuthUserInfo>> GetAllUsersAsync(CancellationToken ct = default)
    {
        // Users are gathered role by role over IdentitySeeder.DefaultRoles, so only accounts
        // holding at least one of those roles appear in the result.
        var users = new List<AuthUserInfo>();
        // Récupérer tous les utilisateurs via les rôles (UserManager n'a pas GetAll directement)
        foreach (var roleName in IdentitySeeder.DefaultRoles)
        {
            var usersInRole = await _userManager.GetUsersInRoleAsync(roleName);
            foreach (var u in usersInRole)
            {
                // A user in several roles is listed once, with the role that comes first in
                // DefaultRoles order. The Any check scans the whole list built so far.
                if (!users.Any(x => x.Id == u.Id))
                    users.Add(new AuthUserInfo(u.Id, u.UserName!, u.DisplayName, roleName, null));
            }
        }
        return users;
    }

    public async Task<AuthResult> DeleteUserAsync(string userId, CancellationToken ct = default)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
            return new AuthResult(false, "Utilisateur introuvable.");

        var result = await _userManager.DeleteAsync(user);
        return result.Succeeded
            ? new AuthResult(true)
            : new AuthResult(false, string.Join("; ", result.Errors.Select(e => e.Description)));
    }

    public async Task<AuthResult> ChangeRoleAsync(string userId, string newRole, CancellationToken ct = default)
    {
        var user = await _userManager.FindByIdAsync(userId);
        if (user is null)
            return new AuthResult(false, "Utilisateur introuvable.");

        // Supprimer tous les rôles existants
        var currentRoles = await _userManager.GetRolesAsync(user);
        // All current roles are removed before the new one is added, so the user holds exactly one
        // role when both calls succeed. The guard skips the removal call for a user with no roles.
        if (currentRoles.Count > 0)
            await _userManager.RemoveFromRolesAsync(user, currentRoles);

        var result = await _userManager.AddToRoleAsync(user, newRole);
        return result.Succeeded
            ? new AuthResult(true)
            : new AuthResult(false, string.Join("; ", result.Errors.Select(e => e.Description)));
    }
}
