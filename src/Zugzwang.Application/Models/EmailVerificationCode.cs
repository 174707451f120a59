/*
 * Holds one hashed code for a user, with five attempts by default, a UTC creation time and an
 * unset expiry.
 */
namespace Zugzwang.Application.Models;

public class EmailVerificationCode
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string UserId { get; set; } = string.Empty;
    public string CodeHash { get; set; } = string.Empty;
    public int AttemptsLeft { get; set; } = 5;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime ExpiresAt { get; set; }
}
