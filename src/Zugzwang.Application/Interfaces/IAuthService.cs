namespace Zugzwang.Application.Interfaces;

public record AuthResult(bool Succeeded, string? ErrorMessage = null);

public record AuthUserInfo(string Id, string UserName, string DisplayName, string Role, string? Email = null, DateTime? CreatedAt = null);
