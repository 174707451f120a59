namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Résultat d'une opération d'authentification.
/// </summary>
public record AuthResult(bool Succeeded, string? ErrorMessage = null);

/// <summary>
/// Informations de l'utilisateur connecté.
/// </summary>
public record AuthUserInfo(
    string Id,
    string UserName,
    string DisplayName,
    string Role,
    bool EmailConfirmed = false,
    string? Email = null,
    bool HasPendingVerification = false
);

/// <summary>
/// Service d'authentification et de gestion des utilisateurs.
/// </summary>
public interface IAuthService
{
    Task<AuthResult> LoginAsync(string userName, string password, CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    Task<AuthUserInfo?> GetCurrentUserAsync(CancellationToken ct = default);
    Task<AuthResult> ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken ct = default);

    // Gestion des utilisateurs
    Task<AuthResult> CreateUserAsync(string userName, string password, string displayName, string role, CancellationToken ct = default);
    Task<List<AuthUserInfo>> GetAllUsersAsync(CancellationToken ct = default);
    Task<AuthResult> DeleteUserAsync(string userId, CancellationToken ct = default);
    Task<AuthResult> ChangeRoleAsync(string userId, string newRole, CancellationToken ct = default);
}
