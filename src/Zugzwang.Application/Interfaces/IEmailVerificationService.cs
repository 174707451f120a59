/*
 * Declares an email verification flow keyed by user id: generate a code for a user, check a code
 * the user submits, and ask whether another code may be sent.
 */
using Zugzwang.Application.Models;

namespace Zugzwang.Application.Interfaces;

public interface IEmailVerificationService
{
    Task<string> GenerateCodeAsync(string userId, CancellationToken ct = default);
    /// <summary>
    /// Returns a VerificationResult rather than a bool, so callers receive whatever outcome detail
    /// that model carries.
    /// </summary>
    Task<VerificationResult> VerifyAsync(string userId, string code, CancellationToken ct = default);
    Task<bool> CanResendAsync(string userId, CancellationToken ct = default);
}
