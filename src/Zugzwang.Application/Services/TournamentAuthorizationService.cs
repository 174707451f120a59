/*
 * Decides what the current user may do with tournaments. Admin may create and manage any
 * tournament. Arbitre may create tournaments but manage only those whose creator id equals its own
 * id. Any other role, or no user, gets false. The user is fetched from the auth service once per
 * instance and reused by every check, so a later change of user is not seen. Deletion follows the
 * manage rule.
 */
using Zugzwang.Application.Interfaces;

namespace Zugzwang.Application.Services;

public class TournamentAuthorizationService : ITournamentAuthorizationService
{
    private readonly IAuthService _authService;
    private readonly ITournamentRepository _tournamentRepo;
    private AuthUserInfo? _cachedUser;
    /// <summary>
    /// This flag tells "not fetched yet" apart from "fetched and null", so a missing user is cached
    /// as well and not fetched again.
    /// </summary>
    private bool _userLoaded;

    public TournamentAuthorizationService(IAuthService authService, ITournamentRepository tournamentRepo)
    {
        _authService = authService;
        _tournamentRepo = tournamentRepo;
    }

    public async Task<bool> CanCreateTournamentAsync()
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return false;
        return user.Role is "Admin" or "Arbitre";
    }

    public async Task<bool> CanManageTournamentAsync(string? createdByUserId)
    {
        var user = await GetCurrentUserAsync();
        if (user == null) return false;
        if (user.Role == "Admin") return true;
        // A null creator id never matches, so an Arbitre cannot manage a tournament that has no
        // recorded creator.
        return user.Role == "Arbitre" && createdByUserId != null && createdByUserId == user.Id;
    }

    public async Task<bool> CanManageTournamentAsync(Guid tournamentId)
    {
        var tournament = await _tournamentRepo.GetByIdAsync(tournamentId);
        // A tournament that is not found returns false before the user is looked up.
        return tournament != null && await CanManageTournamentAsync(tournament.CreatedByUserId);
    }

    public Task<bool> CanDeleteTournamentAsync(string? createdByUserId)
    {
        return CanManageTournamentAsync(createdByUserId);
    }

    public async Task<string?> GetCurrentUserIdAsync()
    {
        var user = await GetCurrentUserAsync();
        return user?.Id;
    }

    public async Task<string?> GetCurrentUserRoleAsync()
    {
        var user = await GetCurrentUserAsync();
        return user?.Role;
    }

    private async Task<AuthUserInfo?> GetCurrentUserAsync()
    {
        if (!_userLoaded)
        {
            _cachedUser = await _authService.GetCurrentUserAsync();
            _userLoaded = true;
        }
        return _cachedUser;
    }
}
