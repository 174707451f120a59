/*
 * Blazor authentication state backed by the session file: it keeps an in-memory ClaimsPrincipal
 * built from LocalSessionStore's SessionData. The constructor restores a saved, unexpired session.
 * The two Mark methods first update the store, then replace the principal and notify subscribers.
 */
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace Zugzwang.Infrastructure.Auth;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class DesktopAuthStateProvider : AuthenticationStateProvider
{
    private readonly LocalSessionStore _store;
    /// <summary>
    /// Starts anonymous, because a ClaimsIdentity with no authentication type reports
    /// IsAuthenticated as false.
    /// </summary>
    private ClaimsPrincipal _currentUser = new ClaimsPrincipal(new ClaimsIdentity());

    public DesktopAuthStateProvider(LocalSessionStore store)
    {
        _store = store;

        // Charger la session existante au démarrage
        var session = _store.Load();
        if (session is not null)
            _currentUser = BuildPrincipal(session);
    }

    public override Task<AuthenticationState> GetAuthenticationStateAsync()
        => Task.FromResult(new AuthenticationState(_currentUser));

    public void MarkUserAsAuthenticated(SessionData session)
    {
        // The file is written before the principal changes, so
        // DesktopAuthService.GetCurrentUserAsync, which reads the file, agrees with the state
        // subscribers are told about.
        _store.Save(session);
        _currentUser = BuildPrincipal(session);
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public void MarkUserAsLoggedOut()
    {
        _store.Delete();
        _currentUser = new ClaimsPrincipal(new ClaimsIdentity()); // Anonyme
        NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
    }

    public bool IsAuthenticated => _currentUser.Identity?.IsAuthenticated ?? false;

    private static ClaimsPrincipal BuildPrincipal(SessionData session)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, session.UserId),
            new(ClaimTypes.Name, session.UserName),
            new("DisplayName", session.DisplayName),
            new(ClaimTypes.Role, session.Role)
        };

        // Setting the authentication type "LocalSession" is what makes IsAuthenticated true for
        // this identity.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "LocalSession"));
    }
}
